/*
 * Stand-in for the game: the game's own types that the add-ons find by name through reflection
 * (players, vehicles, water, elevators, science containers, scene transitions). They live in the
 * global namespace, as the add-ons look them up as "Name, Game". Each has only the members the
 * add-ons reach, plus the game's plain part around them (driving and leaving a car, sinking a car
 * left in water, the top speed, health, a scene transition request), printed as [Game] lines.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game;
using UnityEngine;

// The network identity of a player: IsOwner says whether this machine controls it.
public class NetworkObject
{
    private readonly bool owner;
    public NetworkObject(bool owner) { this.owner = owner; }
    public bool IsOwner() { return owner; }
}

public class PlayerController : MonoBehaviour
{
    public NetworkObject networkObject;
}

// The body of a player: the root holds the hip body and its collider, with a drawn Head below it.
public class PlayerCharacter : MonoBehaviour
{
    private PlayerController controller;
    private Rigidbody hip;
    internal PlayerVehicle seatedIn;

    internal void Init(PlayerController c, Rigidbody h) { controller = c; hip = h; }

    public PlayerController GetPlayerController() { return controller; }
    public Rigidbody GetHipRigidbody() { return hip; }

    // Puts the hip at the position, upright and still; a seated player leaves the car first.
    public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        if (seatedIn != null) seatedIn.Leave(controller);
        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
        hip.velocity = Vector3.zero;
        hip.angularVelocity = Vector3.zero;
        GameLog.Say(name + " moved to " + GameLog.V(position));
    }

    // On the ground the character stops sliding, as the game's own walking does.
    private void FixedUpdate()
    {
        if (hip == null || seatedIn != null || hip.isKinematic || !hip.useGravity) return;
        if (!GameLog.Ground(hip.position, 1.05f, hip)) return;
        float k = 1f - Mathf.Clamp01(10f * Time.fixedDeltaTime);
        Vector3 v = hip.velocity;
        hip.velocity = new Vector3(v.x * k, v.y, v.z * k);
    }
}

public class PlayerVehicle : MonoBehaviour
{
    internal PlayerController driver;
    internal Transform seat;
    private readonly HashSet<object> unbreakable = new HashSet<object>();

    public bool Indestructable { get { return unbreakable.Count > 0; } }

    public void SetIndestructable(object by, bool on)
    {
        bool was = Indestructable;
        if (on) unbreakable.Add(by); else unbreakable.Remove(by);
        if (was != Indestructable) GameLog.Say(name + (Indestructable ? " is indestructible" : " can be destroyed again"));
    }

    public void EvacuateAll() { if (driver != null) Leave(driver); }

    internal bool Enter(PlayerController pc)
    {
        PlayerCharacter ch = pc.GetComponent<PlayerCharacter>();
        if (driver != null || ch == null || ch.seatedIn != null) return false;
        Rigidbody hip = ch.GetHipRigidbody();
        hip.velocity = Vector3.zero;
        hip.isKinematic = true;
        foreach (Collider c in ch.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        ch.transform.SetParent(seat, false);
        ch.transform.localPosition = Vector3.zero;
        ch.transform.localRotation = Quaternion.identity;
        ch.seatedIn = this;
        driver = pc;
        GameLog.Say(pc.name + " gets into " + name);
        return true;
    }

    // Out through the left door, standing beside the car.
    internal void Leave(PlayerController pc)
    {
        if (pc == null || driver != pc) return;
        PlayerCharacter ch = pc.GetComponent<PlayerCharacter>();
        driver = null;
        if (ch == null) return;
        ch.seatedIn = null;
        ch.transform.SetParent(null, true);
        ch.transform.position = transform.position - transform.right * 2.2f + Vector3.up * 1.2f;
        ch.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        foreach (Collider c in ch.GetComponentsInChildren<Collider>(true)) c.enabled = true;
        Rigidbody hip = ch.GetHipRigidbody();
        hip.isKinematic = false;
        hip.velocity = Vector3.zero;
        GameLog.Say(pc.name + " gets out of " + name + " at " + GameLog.V(ch.transform.position));
    }

    // The game's own way out of a car: E.
    private void Update()
    {
        if (driver != null && driver.networkObject != null && driver.networkObject.IsOwner() && Keyboard.Pressed(Keyboard.E))
            EvacuateAll();
    }
}

public class PlayerVehicleRoad : PlayerVehicle
{
    public PlayerController GetDriverPlayerController() { return driver; }
}

// Drives the car from the keys of its local driver, and sinks a car left in water too long.
public class PlayerVehicleMovement : MonoBehaviour
{
    public const float DEFAULT_TOP_MPH = 45f, SINK_SECONDS = 5f;
    public Water water;
    private float topSpeedMPH = DEFAULT_TOP_MPH;
    private float wetT;
    private PlayerVehicle vehicle;
    private Rigidbody rb;
    private BoxCollider body;
    private WheelCollider[] wheels;

    public float TopSpeedMPH { get { return topSpeedMPH; } }

    public bool IsInWater() { return water != null; }

    // Not inlined, so a patch of it reaches the call in FixedUpdate.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldDestroyWhenUnderWaterTooLong() { return water != null && wetT > SINK_SECONDS; }

    public void SetTopSpeedMPH(float mph)
    {
        topSpeedMPH = mph;
        GameLog.Say(name + " top speed " + GameLog.F(mph) + " mph");
    }

    public void SetTopSpeedMPHDefault()
    {
        topSpeedMPH = DEFAULT_TOP_MPH;
        GameLog.Say(name + " top speed back to " + GameLog.F(DEFAULT_TOP_MPH) + " mph");
    }

    private void Start()
    {
        vehicle = GetComponent<PlayerVehicle>();
        rb = GetComponent<Rigidbody>();
        body = GetComponent<BoxCollider>();
        wheels = GetComponentsInChildren<WheelCollider>(true);
    }

    private void FixedUpdate()
    {
        if (rb == null) return;
        float dt = Time.fixedDeltaTime;
        Water was = water;
        water = FindWater();
        if (water != null && was == null) GameLog.Say(name + " is in the water");
        if (water == null && was != null) GameLog.Say(name + " is out of the water");
        wetT = water != null ? wetT + dt : 0f;
        if (ShouldDestroyWhenUnderWaterTooLong())
        {
            GameLog.Say(name + " was under water too long: it sinks and is gone");
            if (vehicle != null) vehicle.EvacuateAll();
            Destroy(gameObject);
            return;
        }
        Drive(dt);
    }

    // In water while the bottom of the body is below the surface of a Water's collider.
    private Water FindWater()
    {
        if (body == null) return null;
        Bounds cb = body.bounds;
        foreach (Water w in FindObjectsOfType<Water>())
            foreach (Collider c in w.GetComponentsInChildren<Collider>())
            {
                Bounds b = c.bounds;
                if (cb.center.x < b.min.x || cb.center.x > b.max.x || cb.center.z < b.min.z || cb.center.z > b.max.z) continue;
                if (cb.min.y < b.max.y && cb.max.y > b.min.y) return w;
            }
        return null;
    }

    // On its wheels the car rolls along its nose: W/S (or up/down) speed up and brake up to the top
    // speed, A/D (or left/right) steer, a car with nobody in it brakes to a stop.
    private void Drive(float dt)
    {
        if (rb.isKinematic) return;
        bool grounded = false;
        foreach (WheelCollider wc in wheels) if (wc != null && wc.enabled && wc.isGrounded) { grounded = true; break; }
        if (!grounded) return;
        Vector3 fwd = transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.25f) return;
        fwd.Normalize();
        Vector3 v = rb.velocity;
        float speed = Vector3.Dot(v, fwd);
        PlayerController d = vehicle != null ? vehicle.driver : null;
        bool mine = d != null && d.networkObject != null && d.networkObject.IsOwner();
        float throttle = 0f, steer = 0f;
        if (mine)
        {
            throttle = (Keyboard.Down(Keyboard.W) || Keyboard.Down(Keyboard.UP) ? 1f : 0f) - (Keyboard.Down(Keyboard.S) || Keyboard.Down(Keyboard.DOWN) ? 1f : 0f);
            steer = (Keyboard.Down(Keyboard.D) || Keyboard.Down(Keyboard.RIGHT) ? 1f : 0f) - (Keyboard.Down(Keyboard.A) || Keyboard.Down(Keyboard.LEFT) ? 1f : 0f);
        }
        float top = topSpeedMPH / 2.237f;
        if (throttle > 0f) { if (speed < top) speed = Mathf.Min(top, speed + 8f * dt); }
        else if (throttle < 0f) speed = Mathf.Max(-6f, speed - 10f * dt);
        else speed = Mathf.MoveTowards(speed, 0f, (d == null ? 10f : 1.5f) * dt);
        if (Blocked(fwd * Mathf.Sign(speed), Mathf.Abs(speed) * dt)) speed = 0f;
        rb.velocity = fwd * speed + Vector3.up * v.y;
        rb.angularVelocity = Vector3.zero;
        if (steer != 0f && Mathf.Abs(speed) > 0.5f)
            rb.MoveRotation(Quaternion.Euler(0f, steer * 50f * dt * Mathf.Sign(speed), 0f) * rb.rotation);
    }

    // Something solid and static right ahead of the body: the car stops against it.
    private bool Blocked(Vector3 dir, float step)
    {
        if (body == null || step <= 0f) return false;
        Bounds b = body.bounds;
        float reach = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(dir.x), 0f, Mathf.Abs(dir.z)))) + step + 0.05f;
        foreach (RaycastHit h in Physics.RaycastAll(b.center, dir, reach, ~4, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.attachedRigidbody == null) return true;
        return false;
    }
}

public class PlayerVehicleDestructable : MonoBehaviour
{
    public float vehicleInitalHealth = 100f;
    private float health;

    private void Awake() { health = vehicleInitalHealth; }

    public float GetHealth() { return health; }

    // Damage lands as a new health; at 0 the car is wrecked unless it is indestructible.
    internal void SetHealth(float hp)
    {
        health = Mathf.Max(0f, hp);
        GameLog.Say(name + " health " + GameLog.F(health) + " of " + GameLog.F(vehicleInitalHealth));
        if (health > 0f) return;
        PlayerVehicle v = GetComponent<PlayerVehicle>();
        if (v != null && v.Indestructable) { GameLog.Say(name + " is at 0 health but indestructible"); return; }
        GameLog.Say(name + " is wrecked and gone");
        if (v != null) v.EvacuateAll();
        Destroy(gameObject);
    }
}

// A body of water: its colliders are the water.
public class Water : MonoBehaviour
{
}

public class Elevator : MonoBehaviour
{
    public Transform liftItself;
    public ElevatorDoor elevatorDoor;
}

public class ElevatorDoor : MonoBehaviour
{
    public Transform leftSideDoor, rightSideDoor;
}

public enum ScienceLiquid { Blue, Green, Purple, Red }
public enum ScienceOre { Coal, Iron, Gold, Diamond }
public enum ScienceVegitable { Carrot, Potato, Tomato }

public class SciencePackage
{
    public ScienceLiquid scienceLiquid;
    public ScienceOre scienceOre;
    public ScienceVegitable scienceVegitable;
}

public class MountainBaseScienceLargeContainer : MonoBehaviour
{
    public SciencePackage sciencePackage;
}

public class MountainBaseScienceSmallContainer : MonoBehaviour
{
    public SciencePackage sciencePackage;
}

public class WobblySceneTransition : MonoBehaviour
{
    public string loadScene;

    // The game would ask the player and then load the scene; here the request is printed.
    public void ClientRequestTransition(PlayerController player)
    {
        GameLog.Say((player != null ? player.name : "nobody") + " asks " + name + " for a scene transition to " + loadScene);
    }
}

public class WobblySceneTransitionActionInteract : MonoBehaviour
{
    public WobblySceneTransition sceneTransition;

    public void OnInteract(PlayerController player)
    {
        GameLog.Say((player != null ? player.name : "nobody") + " talks to " + name);
        if (sceneTransition != null) sceneTransition.ClientRequestTransition(player);
    }
}
