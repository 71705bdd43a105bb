/*
 * Stand-in for the game: the small world the host builds at start, holding what the add-ons look
 * for at the places their own constants name: the local and a remote player, the mountain base's
 * floors, the glitchy door and the orb room's walls, both elevators, the crates and science
 * containers by the tube job, a loose prop, two cars, a wall, a lake, the Jungle scene with its
 * rocket and the way to space, and a camera tagged MainCamera that follows the player (or the car
 * being driven).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game
{
    public class World
    {
        // The add-ons' own constants (Quest.cs and SkyRocket.cs keep them private).
        public static readonly Vector3 DOOR_AT = new Vector3(-141.52f, 223.17f, 893.72f);
        public static readonly Vector3 SPACEBOX_AT = new Vector3(-143.65f, 224.5f, 864.52f);
        public static readonly Vector3 WELDER_AT = new Vector3(-172.3f, 169.5f, 858.4f);
        public static readonly Vector3 TUBEJOB_AT = new Vector3(-111.07f, 178.45f, 793.97f);
        public static readonly Vector3 LAB = new Vector3(-155.8f, 110f, 903.4f);
        public static readonly Vector3 ORB_AT = new Vector3(-141.4f, 224.2f, 901.4f);
        public static readonly Vector3 BIG_FLOOR1 = new Vector3(-92.61f, 169.86f, 856.67f);
        public static readonly Vector3 REAL_AT = new Vector3(1187.91f, 13.98f, 201.24f);
        public static readonly Vector3 LAUNCH_PAD = new Vector3(1166f, 15.5f, 204.6f);

        // Floor tops.
        public const float BASE_Y = 223.6f, TUBE_Y = 177.5f, WELDER_Y = 168.6f, BIG_Y = 169.86f, GROUND_Y = 0f, LAKE_BED_Y = -3f;
        // Hip above the feet.
        public const float HIP = 0.9f;

        // This world's own places (feet or bottoms).
        public static readonly Vector3 START = new Vector3(-145f, BASE_Y, 870f);
        public static readonly Vector3 ELEVATOR_AT = new Vector3(-152f, BASE_Y, 878f);
        public static readonly Vector3 PROP_AT = new Vector3(-141f, BASE_Y, 872f);
        public static readonly Vector3 CRATES_AT = new Vector3(-104f, TUBE_Y, 800f);
        public static readonly Vector3 RIGHT_TUBE_AT = new Vector3(-108f, TUBE_Y, 790f);
        public static readonly Vector3 WRONG_TUBE_AT = new Vector3(-114f, TUBE_Y, 790f);
        public static readonly Vector3 CAR_AT = new Vector3(-40f, GROUND_Y, 745f);
        public static readonly Vector3 REMOTE_CAR_AT = new Vector3(-28f, GROUND_Y, 745f);
        public static readonly Vector3 WALL_AT = new Vector3(-40f, GROUND_Y, 770f);
        public static readonly Vector3 LAKE_AT = new Vector3(-40f, GROUND_Y, 707.5f);
        public static readonly Vector3 LAKE_SIZE = new Vector3(40f, 3f, 35f);
        public static readonly Vector3 TOSPACE_AT = new Vector3(1170f, REAL_AT.y, 210f);
        public static readonly Vector3 CREW_AT = new Vector3(1166f, REAL_AT.y, 208f);

        public PlayerController Me, Remote;
        public PlayerCharacter Player, RemotePlayer;
        public PlayerVehicleRoad Car, RemoteCar;
        public Elevator Elevator, BigElevator;
        public Rigidbody Door, Prop;
        public List<Transform> Crates = new List<Transform>();
        public MountainBaseScienceLargeContainer RightTube;
        public MountainBaseScienceSmallContainer WrongTube;
        public Transform Wall, Rocket;
        public Water Lake;
        public Scene Jungle;
        public WobblySceneTransition ToSpace;
        public WobblySceneTransitionActionInteract RocketCrew;
        public Camera Camera;
        public FollowCamera Follow;

        public World()
        {
            BuildBase();
            BuildIsland();
            BuildJungle();
            Player = MakePlayer("Player", START, true, out Me);
            RemotePlayer = MakePlayer("Remote Player", REMOTE_CAR_AT + Vector3.left * 3f, false, out Remote);
            RemoteCar.Enter(Remote);
            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            Camera = cam.AddComponent<Camera>();
            Follow = cam.AddComponent<FollowCamera>();
            Follow.world = this;
            Follow.Place();
        }

        // The car the local player drives, or null.
        public PlayerVehicleRoad Driving
        {
            get
            {
                foreach (PlayerVehicleRoad v in Object.FindObjectsOfType<PlayerVehicleRoad>())
                    if (v.driver == Me) return v;
                return null;
            }
        }

        public Vector3 PlayerPos { get { return Player.GetHipRigidbody().position; } }

        public PlayerVehicleRoad NearestCar(Vector3 p, float within, bool freeOnly)
        {
            PlayerVehicleRoad best = null;
            float bd = within;
            foreach (PlayerVehicleRoad v in Object.FindObjectsOfType<PlayerVehicleRoad>())
            {
                if (freeOnly && v.driver != null) continue;
                float d = Vector3.Distance(v.transform.position, p);
                if (d < bd) { bd = d; best = v; }
            }
            return best;
        }

        // ---- the mountain base ----

        private void BuildBase()
        {
            Floor("Base Floor", BASE_Y, new Vector3(-140f, 0f, 880f), new Vector2(80f, 80f));
            Floor("Tube Job Floor", TUBE_Y, TUBEJOB_AT, new Vector2(50f, 50f));
            Floor("Welder Room Floor", WELDER_Y, WELDER_AT, new Vector2(16f, 16f));
            Floor("Big Elevator Bottom", BIG_Y, BIG_FLOOR1, new Vector2(24f, 24f));

            // The glitchy door: hinged at DOOR_AT, its panel standing on the base floor.
            GameObject door = new GameObject("Lab_Door_5");
            door.transform.position = DOOR_AT;
            Door = door.AddComponent<Rigidbody>();
            Door.useGravity = false;
            Door.isKinematic = true;
            Door.mass = 80f;
            // Its centre of mass set on the hinge line at the panel's middle height, so it turns
            // about the hinge (joints are not solved here); its angular drag lets a swing die down.
            Door.centerOfMass = new Vector3(0f, BASE_Y - DOOR_AT.y + 1.2f, 0f);
            Door.angularDrag = 2.5f;
            HingeJoint hinge = door.AddComponent<HingeJoint>();
            hinge.axis = Vector3.up;
            Part(PrimitiveType.Cube, "Lab_Door_5_Panel", door.transform, new Vector3(0.65f, BASE_Y - DOOR_AT.y + 1.2f, 0f), new Vector3(1.3f, 2.4f, 0.12f), true);

            // The orb room behind the door: four walls, the front one with the doorway.
            const float RX0 = -148f, RX1 = -135f, RZ1 = 907f, WH = 3f;
            float rz0 = DOOR_AT.z, dx = DOOR_AT.x + 1.3f, wy = BASE_Y + WH / 2f;
            Part(PrimitiveType.Cube, "Orb Room Wall Back", null, new Vector3((RX0 + RX1) / 2f, wy, RZ1), new Vector3(RX1 - RX0, WH, 0.2f), true);
            Part(PrimitiveType.Cube, "Orb Room Wall Left", null, new Vector3(RX0, wy, (rz0 + RZ1) / 2f), new Vector3(0.2f, WH, RZ1 - rz0), true);
            Part(PrimitiveType.Cube, "Orb Room Wall Right", null, new Vector3(RX1, wy, (rz0 + RZ1) / 2f), new Vector3(0.2f, WH, RZ1 - rz0), true);
            Part(PrimitiveType.Cube, "Orb Room Wall Front", null, new Vector3((RX0 + DOOR_AT.x) / 2f, wy, rz0), new Vector3(DOOR_AT.x - RX0, WH, 0.2f), true);
            Part(PrimitiveType.Cube, "Orb Room Wall Front", null, new Vector3((dx + RX1) / 2f, wy, rz0), new Vector3(RX1 - dx, WH, 0.2f), true);

            Elevator = MakeElevator("Elevator_1", ELEVATOR_AT, new Vector3(3f, 3f, 3f));
            BigElevator = MakeElevator("Mountain Elevator System", BIG_FLOOR1, new Vector3(4f, 3.5f, 4f));

            // A loose prop to grab.
            GameObject prop = Part(PrimitiveType.Cube, "Toolbox", null, PROP_AT + Vector3.up * 0.2f, new Vector3(0.6f, 0.4f, 0.4f), true);
            Prop = prop.AddComponent<Rigidbody>();
            Prop.mass = 8f;

            // The crate stack by the tube job, and one crate beside it.
            Transform stack = new GameObject("CrateStack").transform;
            stack.position = CRATES_AT;
            for (int i = 0; i < 3; i++)
                Crates.Add(Part(PrimitiveType.Cube, "Crate_" + (i + 1), stack, new Vector3(0f, 0.75f + 1.5f * i, 0f), Vector3.one * 1.5f, true).transform);
            Crates.Add(Part(PrimitiveType.Cube, "Crate_4", stack, new Vector3(2f, 0.75f, 0f), Vector3.one * 1.5f, true).transform);

            // The science containers: the one the Secret Lab wants, and a wrong one.
            RightTube = Container<MountainBaseScienceLargeContainer>("Science Container (large)", RIGHT_TUBE_AT, 1.2f).GetComponent<MountainBaseScienceLargeContainer>();
            RightTube.sciencePackage = new SciencePackage { scienceLiquid = ScienceLiquid.Purple, scienceOre = ScienceOre.Diamond, scienceVegitable = ScienceVegitable.Tomato };
            WrongTube = Container<MountainBaseScienceSmallContainer>("Science Container (small)", WRONG_TUBE_AT, 0.8f).GetComponent<MountainBaseScienceSmallContainer>();
            WrongTube.sciencePackage = new SciencePackage { scienceLiquid = ScienceLiquid.Green, scienceOre = ScienceOre.Gold, scienceVegitable = ScienceVegitable.Carrot };
        }

        // A cabin (liftItself) with a floor collider and walls, doors on its +z side.
        private Elevator MakeElevator(string name, Vector3 at, Vector3 size)
        {
            GameObject root = new GameObject(name);
            root.transform.position = at;
            Elevator e = root.AddComponent<Elevator>();
            Transform lift = new GameObject("Lift").transform;
            lift.SetParent(root.transform, false);
            float hx = size.x / 2f, hz = size.z / 2f;
            Part(PrimitiveType.Cube, "Cabin_Floor", lift, new Vector3(0f, 0.075f, 0f), new Vector3(size.x, 0.15f, size.z), true);
            Part(PrimitiveType.Cube, "Cabin_Roof", lift, new Vector3(0f, size.y + 0.05f, 0f), new Vector3(size.x, 0.1f, size.z), false);
            Part(PrimitiveType.Cube, "Cabin_Back", lift, new Vector3(0f, size.y / 2f, -hz), new Vector3(size.x, size.y, 0.1f), false);
            Part(PrimitiveType.Cube, "Cabin_Left", lift, new Vector3(-hx, size.y / 2f, 0f), new Vector3(0.1f, size.y, size.z), false);
            Part(PrimitiveType.Cube, "Cabin_Right", lift, new Vector3(hx, size.y / 2f, 0f), new Vector3(0.1f, size.y, size.z), false);
            GameObject doors = new GameObject("Elevator_Door");
            doors.transform.SetParent(lift, false);
            ElevatorDoor ed = doors.AddComponent<ElevatorDoor>();
            ed.leftSideDoor = Part(PrimitiveType.Cube, "Door_Left", doors.transform, new Vector3(-hx / 2f, size.y / 2f, hz), new Vector3(hx, size.y, 0.08f), false).transform;
            ed.rightSideDoor = Part(PrimitiveType.Cube, "Door_Right", doors.transform, new Vector3(hx / 2f, size.y / 2f, hz), new Vector3(hx, size.y, 0.08f), false).transform;
            e.liftItself = lift;
            e.elevatorDoor = ed;
            return e;
        }

        private GameObject Container<T>(string name, Vector3 at, float radius) where T : Component
        {
            GameObject root = new GameObject(name);
            root.transform.position = at;
            root.AddComponent<T>();
            Part(PrimitiveType.Cylinder, "Tank", root.transform, new Vector3(0f, 0.8f, 0f), new Vector3(radius, 0.8f, radius), false);
            return root;
        }

        // ---- the island: ground around a lake, the cars, the wall ----

        private void BuildIsland()
        {
            float lx0 = LAKE_AT.x - LAKE_SIZE.x / 2f, lx1 = LAKE_AT.x + LAKE_SIZE.x / 2f;
            float lz0 = LAKE_AT.z - LAKE_SIZE.z / 2f, lz1 = LAKE_AT.z + LAKE_SIZE.z / 2f;
            const float E = 2000f;
            Ground("Ground West", GROUND_Y, -E, lx0, -E, E);
            Ground("Ground East", GROUND_Y, lx1, E, -E, E);
            Ground("Ground South", GROUND_Y, lx0, lx1, -E, lz0);
            Ground("Ground North", GROUND_Y, lx0, lx1, lz1, E);
            Ground("Lake Bed", LAKE_BED_Y, lx0, lx1, lz0, lz1);

            GameObject lake = Part(PrimitiveType.Cube, "Lake", null, new Vector3(LAKE_AT.x, LAKE_BED_Y / 2f, LAKE_AT.z), new Vector3(LAKE_SIZE.x, -LAKE_BED_Y, LAKE_SIZE.z), true);
            lake.GetComponent<Collider>().isTrigger = true;
            Lake = lake.AddComponent<Water>();

            Wall = Part(PrimitiveType.Cube, "Climbing Wall", null, WALL_AT + new Vector3(0f, 12.5f, 1f), new Vector3(20f, 25f, 2f), true).transform;

            Car = MakeCar("Car", CAR_AT);
            RemoteCar = MakeCar("Remote Car", REMOTE_CAR_AT);
        }

        // A road car facing +z: body box collider from its bottom, body meshes, four wheels, a seat.
        private PlayerVehicleRoad MakeCar(string name, Vector3 at)
        {
            GameObject car = new GameObject(name);
            car.transform.position = at;
            Rigidbody rb = car.AddComponent<Rigidbody>();
            rb.mass = 1200f;
            BoxCollider bc = car.AddComponent<BoxCollider>();
            bc.center = new Vector3(0f, 0.95f, 0f);
            bc.size = new Vector3(2f, 1.9f, 4.2f);
            Part(PrimitiveType.Cube, "Body", car.transform, new Vector3(0f, 0.85f, 0f), new Vector3(2f, 0.8f, 4.2f), false);
            Part(PrimitiveType.Cube, "Cabin", car.transform, new Vector3(0f, 1.55f, -0.2f), new Vector3(1.8f, 0.7f, 2.2f), false);
            foreach (Vector3 w in new[] { new Vector3(-0.95f, 0.4f, 1.3f), new Vector3(0.95f, 0.4f, 1.3f), new Vector3(-0.95f, 0.4f, -1.3f), new Vector3(0.95f, 0.4f, -1.3f) })
            {
                string n = "Wheel_" + (w.z > 0f ? "F" : "B") + (w.x < 0f ? "L" : "R");
                GameObject wheel = new GameObject(n);
                wheel.transform.SetParent(car.transform, false);
                wheel.transform.localPosition = w;
                WheelCollider wc = wheel.AddComponent<WheelCollider>();
                wc.radius = 0.4f;
                wc.suspensionDistance = 0.3f;
                Part(PrimitiveType.Cylinder, n + "_Mesh", wheel.transform, Vector3.zero, new Vector3(0.8f, 0.15f, 0.8f), false, Quaternion.Euler(0f, 0f, 90f));
            }
            Transform seat = new GameObject("Seat").transform;
            seat.SetParent(car.transform, false);
            seat.localPosition = new Vector3(-0.4f, 1.2f, 0f);
            PlayerVehicleRoad v = car.AddComponent<PlayerVehicleRoad>();
            v.seat = seat;
            car.AddComponent<PlayerVehicleMovement>();
            car.AddComponent<PlayerVehicleDestructable>();
            return v;
        }

        // ---- the Jungle scene: the research station's rocket, the way to space ----

        private void BuildJungle()
        {
            Jungle = SceneManager.CreateScene("Jungle");
            GameObject ground = Part(PrimitiveType.Cube, "Jungle Ground", null, new Vector3(1185f, REAL_AT.y / 2f, 205f), new Vector3(100f, REAL_AT.y, 100f), true);
            GameObject station = new GameObject("Jungle Research Station");
            station.transform.position = REAL_AT;

            // The rocket: a body, a nose, three fins and a door on its -z side, each as two LODs.
            Rocket = new GameObject("Rocket").transform;
            Rocket.SetParent(station.transform, false);
            for (int lod = 0; lod < 2; lod++)
            {
                string l = " LOD" + lod;
                Part(PrimitiveType.Cylinder, "Rocket_Body" + l, Rocket, new Vector3(0f, 12f, 0f), new Vector3(6f, 12f, 6f), lod == 0);
                Part(PrimitiveType.Sphere, "Rocket_Nose" + l, Rocket, new Vector3(0f, 25f, 0f), new Vector3(6f, 10f, 6f), false);
                for (int i = 0; i < 3; i++)
                {
                    Quaternion q = Quaternion.Euler(0f, i * 120f, 0f);
                    Part(PrimitiveType.Cube, "Rocket_Fin_" + (i + 1) + l, Rocket, q * new Vector3(0f, 2.5f, 3.6f), new Vector3(0.3f, 5f, 2f), false, q);
                }
                Part(PrimitiveType.Cube, "Rocket_Door" + l, Rocket, new Vector3(0f, 8.5f, -3.05f), new Vector3(1.6f, 2.6f, 0.2f), false);
            }

            GameObject toSpace = new GameObject("ToSpace");
            toSpace.transform.SetParent(station.transform, true);
            toSpace.transform.position = TOSPACE_AT;
            ToSpace = toSpace.AddComponent<WobblySceneTransition>();
            ToSpace.loadScene = "Space";
            GameObject crew = Part(PrimitiveType.Capsule, "Rocket Crew", station.transform, Vector3.zero, Vector3.one, false);
            crew.transform.position = CREW_AT + Vector3.up;
            RocketCrew = crew.AddComponent<WobblySceneTransitionActionInteract>();
            RocketCrew.sceneTransition = ToSpace;

            SceneManager.MoveGameObjectToScene(ground, Jungle);
            SceneManager.MoveGameObjectToScene(station, Jungle);
        }

        // ---- the players ----

        private PlayerCharacter MakePlayer(string name, Vector3 feet, bool local, out PlayerController pc)
        {
            GameObject go = new GameObject(name);
            go.transform.position = feet + Vector3.up * HIP;
            pc = go.AddComponent<PlayerController>();
            pc.networkObject = new NetworkObject(local);
            CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
            cc.radius = 0.3f;
            cc.height = 1.7f;
            cc.center = new Vector3(0f, -0.05f, 0f);
            Rigidbody hip = go.AddComponent<Rigidbody>();
            hip.mass = 60f;
            Part(PrimitiveType.Capsule, "Body", go.transform, new Vector3(0f, -0.15f, 0f), new Vector3(0.6f, 0.7f, 0.6f), false);
            Part(PrimitiveType.Sphere, "Head", go.transform, new Vector3(0f, 0.65f, 0f), Vector3.one * 0.6f, false);
            PlayerCharacter ch = go.AddComponent<PlayerCharacter>();
            ch.Init(pc, hip);
            return ch;
        }

        // ---- building helpers ----

        private static GameObject Part(PrimitiveType t, string name, Transform parent, Vector3 pos, Vector3 size, bool collider, Quaternion? rot = null)
        {
            GameObject go = GameObject.CreatePrimitive(t);
            go.name = name;
            if (!collider) Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            if (rot != null) go.transform.localRotation = rot.Value;
            return go;
        }

        private static void Floor(string name, float top, Vector3 centre, Vector2 size)
        {
            Part(PrimitiveType.Cube, name, null, new Vector3(centre.x, top - 0.5f, centre.z), new Vector3(size.x, 1f, size.y), true);
        }

        private static void Ground(string name, float top, float x0, float x1, float z0, float z1)
        {
            Part(PrimitiveType.Cube, name, null, new Vector3((x0 + x1) / 2f, top - 5f, (z0 + z1) / 2f), new Vector3(x1 - x0, 10f, z1 - z0), true);
        }
    }

    // Sits behind the player (or the car being driven) and looks at the last `look` point, or
    // along the target's facing when there is none.
    public class FollowCamera : MonoBehaviour
    {
        public World world;
        public bool hasLook;
        public Vector3 lookAt;

        public void Look(Vector3 p) { hasLook = true; lookAt = p; Place(); }
        public void Unlook() { hasLook = false; Place(); }

        private void LateUpdate() { Place(); }

        public void Place()
        {
            if (world == null) return;
            PlayerVehicleRoad car = world.Driving;
            Transform t = car != null ? car.transform : (world.Player != null ? world.Player.transform : null);
            if (t == null) return;
            float back = car != null ? 8f : 4.5f, up = car != null ? 3.5f : 2f;
            Vector3 focus = t.position + Vector3.up * (car != null ? 1.2f : 0.5f);
            Vector3 dir = hasLook ? lookAt - focus : t.forward;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
            flat.Normalize();
            Vector3 pos = focus - flat * back + Vector3.up * up;
            Vector3 view = hasLook ? lookAt - pos : focus + flat * 6f - pos;
            if (view.sqrMagnitude < 0.0001f) view = flat;
            transform.position = pos;
            transform.rotation = Quaternion.LookRotation(view.normalized, Vector3.up);
        }
    }
}
