// The Sky Rocket trip (C12), the copy of the Jungle's rocket (C13) and the rocket's arrow and jets
// (C14), played through the host: the player flies the Climbing Car's jet high (key 6, SPACE) from
// the mountain base's floor, docks at the rocket, gets out (7) and steps onto its landing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SkyRocketTests : Play
    {
        // The copied rocket (30 tall, door 7.2 up, 3.775 from the middle of its box) and the stand-in:
        // their landings (door - 4, R + 9.9 out on -z) and seats (seat + 1.3) in the rocket's space.
        static readonly Vector3 REAL_LANDING = new Vector3(0f, 3.2f, -13.675f), REAL_SEAT = new Vector3(0f, 17.8f, 0.1f);
        /// <summary>
        /// Worked from the logged looks: the copy has door 7.2, R 3.8 and seat 16.5, so its landing
        /// is at y 7.2 - 4 = 3.2 and z -(3.775 + 9.9) = -13.675, and its seat is at 16.5 + 1.3 =
        /// 17.8. The fallback rocket has door 10, R 3.2 and seat 19, which gives a landing at 6 and
        /// -(3.2 + 9.9) = -13.1 and a seat at 20.3.
        /// </summary>
        static readonly Vector3 STAND_LANDING = new Vector3(0f, 6f, -13.1f), STAND_SEAT = new Vector3(0f, 20.3f, 0.1f);

        /// <summary>
        /// The null-conditional returns null once the rocket object is gone, so tests assert Null
        /// here to check that the rocket was removed.
        /// </summary>
        static Transform Rocket() { return GameObject.Find("Valnotia_SkyRocket")?.transform; }
        static Transform Shaker(Transform rocket) { return rocket.Find("shaker"); }
        static List<Transform> Parts(Transform rocket, string name, float scaleX)
        {
            // Only the shaker's direct children are enumerated. The 0.01 scale tolerance tells
            // same-named parts apart: spheres at 0.9 are the hover jets, and cubes are either door
            // or panels, depending on their x scale.
            return Shaker(rocket).Cast<Transform>().Where(t => t.name == name && Mathf.Abs(t.localScale.x - scaleX) < 0.01f).ToList();
        }
        /// <summary>
        /// The component is looked up again on every access, so reads always reflect the car's
        /// current body.
        /// </summary>
        Rigidbody Car { get { return Host.World.Car.GetComponent<Rigidbody>(); } }

        // Drives the car onto the base floor, builds the jet (6), takes off (SPACE) and is put at height y.
        Transform FlyHigh(float y = 420f)
        {
            // A host is started only if none exists yet, so a test that calls Start first keeps
            // its own setup, such as a disabled ToSpace.
            if (Host == null) Start("orbDone=1");
            Run("tp -42 0 741", "drive", "tp -110 223.6 900", "wait 0.5", "press 6", "wait 5.3", "press SPACE", "wait 0.1");
            // The teleport after takeoff sets the flight height. The default of 420 is above the
            // 400 at which the rocket shows, while 390 keeps it away.
            Host.Teleport(new Vector3(-110f, y, 900f));
            Run("wait 0.1");
            return Rocket();
        }

        // Puts the flying car just off the landing (within 40): it docks.
        void Dock(Transform rocket, Vector3 landing)
        {
            // The offset is about 7.3 from the landing (the square root of 25 + 4 + 25), well
            // inside the 40 that docking needs. The one-second wait lets the dock take hold.
            Host.Teleport(rocket.TransformPoint(landing + new Vector3(-5f, -2f, -5f)));
            Run("wait 1");
        }

        [Fact]
        public void TripFromTheJetUpTheRocketToTheLaunchPadWhileTheCarFliesHome()
        {
            Transform rocket = FlyHigh();
            Assert.True(Logged("Sky Rocket: THE MOON ROCKET is waiting at the edge of the sky!"));
            Assert.Equal(-110f, rocket.position.x, 2);
            Assert.Equal(432f, rocket.position.y, 2);
            // The rocket appears 12 above the car's 420 and about 140 further along z.
            Assert.InRange(rocket.position.z, 1040f, 1042f);   // 140 ahead of the car at z 900-902
            Vector3 landing = rocket.TransformPoint(REAL_LANDING);

            Dock(rocket, REAL_LANDING);
            Assert.True(Logged("DOCKED! Press 7 to get out"));
            // Docking leaves the car 3 to 6 from the landing rather than at the teleport spot, and
            // it holds the car kinematic.
            Assert.InRange(Vector3.Distance(Car.position, landing), 3f, 6f);
            Assert.True(Car.isKinematic);

            Run("press 7", "wait 1");
            Assert.True(Logged("[Game] Player gets out of Car"));
            Assert.True(Logged("You climbed onto the roof!"));
            Vector3 roof = Car.GetComponent<Collider>().bounds.max;
            // On the roof, the player is within 1 of the car's centre across the ground and 0.8 to
            // 1.4 above the top of its collider.
            Assert.InRange(new Vector2(Me.x - Car.position.x, Me.z - Car.position.z).magnitude, 0f, 1f);
            Assert.InRange(Me.y - roof.y, 0.8f, 1.4f);

            // Stepping onto the landing starts the stair climb at once and hides the arrow.
            Host.Teleport(landing);
            Run("wait 0.1");
            Assert.True(Logged("YOU MADE IT! Up the stairs you go..."));
            Assert.False(rocket.Find("shaker/arrow").gameObject.activeSelf);
            // Together with the 0.1 s wait before it, this puts the player 3.2 s into the climb.
            Run("wait 3.1");   // 3.2 s into the climb: in the doorway
            Assert.True(Vector3.Distance(rocket.InverseTransformPoint(Me), new Vector3(0f, 8.2f, -2.975f)) < 0.3f);
            // At 4.7 s the climb has ended and the player is locked to the seat.
            Run("wait 1.5");
            Assert.True(Logged("SEATED in the cockpit!"));
            Assert.True(Vector3.Distance(Me, rocket.TransformPoint(REAL_SEAT)) < 0.1f);

            // Unity's Vector3 == compares approximately, so the main flame is the one sphere
            // sitting 4.5 below the shaker's origin.
            Transform flame = Shaker(rocket).Cast<Transform>().Single(t => t.name == "Sphere" && t.localPosition == new Vector3(0f, -4.5f, 0f));
            Run("wait 3.5");
            Assert.Contains("5", Host.Screen);
            // A shaker moved off zero shows the countdown shake, while the flame stays dark until
            // later in the count.
            Assert.NotEqual(Vector3.zero, Shaker(rocket).localPosition);
            Assert.False(flame.gameObject.activeSelf);
            Run("wait 3");
            Assert.Contains("2", Host.Screen);
            Assert.True(flame.gameObject.activeSelf);
            // By the count of 2 the main flame and all three hover jets are lit.
            Assert.All(Parts(rocket, "Sphere", 0.9f), j => Assert.True(j.gameObject.activeSelf));

            Run("wait 1.6");
            Assert.True(Logged("Sky Rocket: BLAST OFF!!!"));
            // At blast off the hover jets go out while the rocket starts rising.
            Assert.All(Parts(rocket, "Sphere", 0.9f), j => Assert.False(j.gameObject.activeSelf));
            Run("wait 2.5");
            // Up from 432 to between 450 and 462, with the player still exactly on the seat, so
            // the seat is carried with the rocket.
            Assert.InRange(rocket.position.y, 450f, 462f);
            Assert.True(Vector3.Distance(Me, rocket.TransformPoint(REAL_SEAT)) < 0.1f);
            // A single full-screen texture fades to white and is half visible at this point.
            Color white = Engine.ScreenTextures.Single().Value;
            Assert.InRange(white.a, 0.3f, 0.7f);

            Run("wait 1.2");
            Assert.Null(Rocket());
            // The rocket is destroyed and the player is moved to the launch pad. The check below
            // finds the player at 14.88 rather than the logged 15.5.
            Assert.True(Logged("[Game] Player moved to (1166, 15.5, 204.6)"));
            Run("wait 1.6");
            Assert.True(Logged("[Game] Player asks ToSpace for a scene transition to Space"));
            Assert.True(Logged("Sky Rocket: trip to space ToSpace"));
            Assert.True(OnScreen("To SPACE!"));
            Assert.True(Vector3.Distance(new Vector3(1166f, 14.88f, 204.6f), Me) < 0.01f);

            // The car flew itself home, to where it took off, and landed.
            Run("wait 7");
            // Horizontal distance from the takeoff point at (-110, 900), which must be within 12.
            Assert.InRange(new Vector2(Car.position.x + 110f, Car.position.z - 900f).magnitude, 0f, 12f);
            // The car is resting on the base floor, whose height 223.6 comes from the takeoff
            // teleport, and it is no longer kinematic or moving. The white fade has been removed
            // by now.
            Assert.InRange(Car.position.y, 223.6f, 224.5f);
            Assert.False(Car.isKinematic);
            Assert.True(Car.velocity.magnitude < 0.05f);
            Assert.Empty(Engine.ScreenTextures);
        }

        [Fact]
        public void TheRocketShowsAboveFourHundredAndGoesWhenTheCarStraysDropsOrLands()
        {
            // At 390 the rocket does not appear. Lifting the car to 420 makes it appear.
            Assert.Null(FlyHigh(390f));
            Host.Teleport(new Vector3(-110f, 420f, 900f));
            Run("wait 0.1");
            Transform first = Rocket();
            Assert.NotNull(first);

            Host.Teleport(new Vector3(-110f, 300f, 200f));   // 840 from the landing
            Run("wait 0.1");
            Assert.Null(Rocket());

            Host.Teleport(new Vector3(-110f, 420f, 900f));
            Run("wait 0.1");
            Assert.NotNull(Rocket());
            // The car is close along z but at 240, below the height band, so the rocket is
            // removed.
            Host.Teleport(new Vector3(-110f, 240f, 1000f));   // near, but low
            Run("wait 0.1");
            Assert.Null(Rocket());

            Host.Teleport(new Vector3(-110f, 420f, 900f));
            Run("wait 0.1");
            Assert.NotNull(Rocket());
            Run("press 6", "wait 0.1");   // jet off: the car lands
            Assert.True(Logged("Jet mode off! (you keep your speed)"));
            Assert.Null(Rocket());
            // Each of the three appearances logs the look again, once per rocket built.
            Assert.Equal(3, Count("Sky Rocket: the REAL moon rocket look"));
        }

        [Fact]
        public void LeavingTheLandingWaitsSixSecondsBeforeTheCarDocksAgain()
        {
            // Flown in with W held (as when flying forward), the car stays docked; a new press of W undocks.
            Transform rocket = FlyHigh();
            // Holding W through the dock leaves the car docked. Only a fresh press of W after
            // releasing it undocks.
            Run("down W");
            Dock(rocket, REAL_LANDING);
            Assert.True(Logged("DOCKED! Press 7"));
            Assert.False(Logged("Bye bye, rocket!"));
            Assert.True(Car.isKinematic);
            Run("up W", "wait 0.1", "press W", "wait 0.5");
            Assert.True(Logged("Bye bye, rocket! (flying again)"));
            Assert.False(Car.isKinematic);

            // Half a second after undocking plus this one-second wait is 1.5 s, too soon, so no
            // second dock is logged.
            Dock(rocket, REAL_LANDING);
            Assert.Equal(1, Count("DOCKED! Press 7"));
            Run("wait 4");
            // By this attempt 0.5 + 1 + 4 = 5.5 s have passed, and its one-second wait crosses six
            // seconds, so the car docks again.
            Dock(rocket, REAL_LANDING);
            Assert.Equal(2, Count("DOCKED! Press 7"));
            Assert.True(Car.isKinematic);
            // SPACE also undocks a docked car.
            Run("press SPACE", "wait 0.5");
            Assert.Equal(2, Count("Bye bye, rocket!"));
        }

        [Fact]
        public void AMissPutsThePlayerBackOnTheRoofBackInTheCarAndOutAgainAndTheStairsStartTheClimb()
        {
            Transform rocket = FlyHigh();
            Dock(rocket, REAL_LANDING);
            Run("press 7", "wait 1");

            Host.Teleport(rocket.TransformPoint(REAL_LANDING + new Vector3(-12f, 1f, 0f)));   // off the side
            // No miss is reported after 1 s. By 1.8 s the miss has fired and the player is back on
            // the car's roof.
            Run("wait 1");
            Assert.False(Logged("WHOOPS!"));
            Run("wait 0.8");
            Assert.True(Logged("WHOOPS! You missed! Try again"));
            Assert.InRange(new Vector2(Me.x - Car.position.x, Me.z - Car.position.z).magnitude, 0f, 1f);

            // Driving from the roof puts the player back in the car, and 7 gets them out onto the
            // roof a second time.
            Run("drive", "wait 0.5");
            Assert.True(Logged("Back in the car! Press 7 to get out and try the jump again."));
            Run("press 7", "wait 1");
            Assert.Equal(2, Count("You climbed onto the roof!"));

            // A tread 2 above the landing also starts the climb, so the stairs trigger it and not
            // only the landing point.
            Host.Teleport(rocket.TransformPoint(new Vector3(0f, 5.2f, -9.2f)));   // the fourth tread
            Run("wait 0.1");
            Assert.True(Logged("YOU MADE IT! Up the stairs you go..."));
        }

        [Fact]
        public void WithoutToSpaceTheTripAsksTheRocketCrew()
        {
            Start("orbDone=1");
            // With ToSpace inactive, the trip falls back to talking to the Rocket Crew, who then
            // request the same scene transition.
            Host.World.ToSpace.gameObject.SetActive(false);
            Transform rocket = FlyHigh();
            Dock(rocket, REAL_LANDING);
            Run("press 7", "wait 1");
            Host.Teleport(rocket.TransformPoint(REAL_LANDING));
            // Nineteen seconds covers the climb, the countdown, the flight and the arrival at the
            // pad.
            Run("wait 19");
            Assert.True(Logged("[Game] Player talks to Rocket Crew"));
            Assert.True(Logged("[Game] Player asks ToSpace for a scene transition to Space"));
            Assert.True(Logged("Sky Rocket: trip to space the rocket crew"));
        }

        [Fact]
        public void TheJungleRocketIsCopiedOnceAndTheRocketTakesItsLookAndMeasures()
        {
            Start("orbDone=1");
            Run("wait 0.1");
            // The Jungle rocket is copied when the game starts, before any flight, and the log
            // lists its six pieces, its box size and the height of its door.
            Assert.True(Logged("Sky Rocket: copied the REAL moon rocket! 6 pieces, size (8.12, 30.00, 7.75), door Rocket_Door LOD0 at height 7.2. "
                + "Pieces: Rocket_Body LOD0, Rocket_Nose LOD0, Rocket_Fin_1 LOD0, Rocket_Fin_2 LOD0, Rocket_Fin_3 LOD0, Rocket_Door LOD0, "));
            Transform rocket = FlyHigh();
            Assert.Equal(1, Count("copied the REAL moon rocket"));
            Assert.True(Logged("Sky Rocket: the REAL moon rocket look R 3.8 door 7.2 seat 16.5"));

            Transform copy = rocket.Find("shaker/real moon rocket");
            Assert.Equal(new[] { "Rocket_Body LOD0", "Rocket_Door LOD0", "Rocket_Fin_1 LOD0", "Rocket_Fin_2 LOD0", "Rocket_Fin_3 LOD0", "Rocket_Nose LOD0" },
                copy.Cast<Transform>().Select(t => t.name).OrderBy(n => n));
            Assert.All(copy.Cast<Transform>(), t => Assert.NotNull(t.GetComponent<MeshFilter>().sharedMesh));
            Bounds door = copy.Find("Rocket_Door LOD0").GetComponent<Renderer>().bounds;
            Vector3 doorAt = rocket.InverseTransformPoint(new Vector3(door.center.x, door.min.y, door.center.z));
            // The door's bottom centre, taken into the rocket's space, sits at height 7.2 and
            // 3.775 toward -z, on the same side as the landing.
            Assert.True(Vector3.Distance(doorAt, new Vector3(0f, 7.2f, -3.775f)) < 0.01f);   // facing the landing
            // The 0.41 tolerance allows for the arrow's bob of up to 0.4 around 3.5 above the
            // landing.
            Assert.True(Vector3.Distance(rocket.Find("shaker/arrow").localPosition, REAL_LANDING + Vector3.up * 3.5f) < 0.41f);
            Assert.Empty(Parts(rocket, "Cube", 1.8f));   // no stand-in door

            Run("wait 5");
            // Five more seconds bring no second copy, because a copy with a door is kept.
            Assert.Equal(1, Count("copied the REAL moon rocket"));
        }

        [Fact]
        public void WithoutTheJungleStationTheWhiteAndRedStandInFliesYouBackToTheLaunchPad()
        {
            Start("orbDone=1");
            // Removing the parent of the Jungle rocket leaves nothing to copy, so the white and
            // red fallback rocket is built instead.
            Object.DestroyImmediate(Host.World.Rocket.parent.gameObject);   // the rocket, ToSpace and the crew
            Transform rocket = FlyHigh();
            Assert.False(Logged("copied the REAL moon rocket"));
            Assert.True(Logged("Sky Rocket: the stand-in look R 3.2 door 10.0 seat 19.0"));
            Assert.True(OnScreen("THE MOON ROCKET is waiting! (fly past the real one on the jungle island first"));
            Assert.Null(rocket.Find("shaker/real moon rocket"));
            Color Col(Transform t) { return t.GetComponent<Renderer>().sharedMaterial.color; }
            // The panel width is the chord 2·R·sin(15°) of a 30° arc at R 3.2, about 1.656,
            // widened by 4% to about 1.723. That width picks out the panels from the other cubes.
            List<Transform> panels = Parts(rocket, "Cube", 2f * 3.2f * Mathf.Sin(Mathf.PI / 12f) * 1.04f);
            Assert.Equal(84, panels.Count);
            // Half of the 84 panels are red, with high red and low green.
            Assert.Equal(42, panels.Count(p => Col(p).r > 0.8f && Col(p).g < 0.2f));
            Transform door = Parts(rocket, "Cube", 1.8f).Single();
            Assert.Equal(new Color(1f, 0.8f, 0.1f), Col(door));
            Vector3 closed = door.localPosition;
            Assert.True(Vector3.Distance(new Vector3(0f, 11.35f, -3.45f), closed) < 1e-4f);

            Dock(rocket, STAND_LANDING);
            Run("press 7", "wait 1");
            Host.Teleport(rocket.TransformPoint(STAND_LANDING));
            Run("wait 1.5");
            // After 1.5 s on the landing, the fallback door has slid 1.9 along its local +x. By
            // 4.8 s it is shut again and the player is seated.
            Assert.True(Vector3.Distance(closed + Vector3.right * 1.9f, door.localPosition) < 1e-4f);
            Run("wait 3.3");
            Assert.True(Vector3.Distance(closed, door.localPosition) < 1e-4f);
            Assert.True(Logged("SEATED in the cockpit!"));
            Assert.True(Vector3.Distance(Me, rocket.TransformPoint(STAND_SEAT)) < 0.1f);

            // After 18.3 s no trip is logged yet. It comes within the next 0.4 s, ends with no
            // scene transition, and leaves the player at the pad.
            Run("wait 18.3");   // 7 s at the launch pad without a way to space
            Assert.False(Logged("Sky Rocket: trip to space"));
            Run("wait 0.4");
            Assert.True(Logged("Sky Rocket: trip to space not found"));
            Assert.True(OnScreen("The rocket brought you back to its launch pad! (talk to the rocket crew here to go to space)"));
            Assert.False(Logged("scene transition"));
            Assert.True(Vector3.Distance(new Vector3(1166f, 14.88f, 204.6f), Me) < 0.01f);
        }

        [Fact]
        public void AShortDoorlessCopyIsMeasuredFromItsBoxAndLookedForAgain()
        {
            Start("orbDone=1");
            // A ToList snapshot is taken so that children can be destroyed while looping. Without
            // a door or nose, and with the body rescaled to 6 and raised 6, the copy measures 12
            // tall.
            foreach (Transform t in Host.World.Rocket.Cast<Transform>().ToList())
                if (t.name.StartsWith("Rocket_Door") || t.name.StartsWith("Rocket_Nose")) Object.DestroyImmediate(t.gameObject);
                else if (t.name.StartsWith("Rocket_Body")) { t.localScale = new Vector3(6f, 6f, 6f); t.localPosition = new Vector3(0f, 6f, 0f); }
            Run("wait 0.1");
            // A copy whose door is missing or too small is kept, but it is flagged so that it gets
            // measured again.
            Assert.True(Logged("Sky Rocket: copied the REAL moon rocket! 4 pieces, size (8.12, 12.00, 7.60), door not found (looks too small: will try again)."));
            FlyHigh();
            // The look falls back to measures taken from the copy's box, since no door was found.
            Assert.True(Logged("Sky Rocket: the REAL moon rocket look R 2.9 door 5.0 seat 9.0"));
            // This waits until game time 20.2, past the 20 s retry for a short copy, so exactly
            // one more copy is made.
            Host.Wait(20.2f - Time.time);   // one more look (20 s after a short copy, 5 s after a good one)
            Assert.Equal(2, Count("copied the REAL moon rocket"));
        }

        [Fact]
        public void TheArrowOverTheLandingBobsAndTurnsAndTheHoverJetsFlicker()
        {
            Transform rocket = FlyHigh();
            Transform arrow = rocket.Find("shaker/arrow");
            List<Transform> jets = Parts(rocket, "Sphere", 0.9f);
            Assert.Equal(3, jets.Count);
            var ys = new List<float>();
            var lengths = new List<float>[] { new List<float>(), new List<float>(), new List<float>() };
            float yaw0 = arrow.localEulerAngles.y;
            // Over 80 frames, the arrow's height and each jet's y scale are sampled once per
            // frame.
            for (int i = 0; i < 80; i++)
            {
                Host.Frame();
                ys.Add(arrow.localPosition.y);
                for (int k = 0; k < 3; k++) lengths[k].Add(jets[k].localScale.y);
            }
            // The bob reaches between 0.35 and 0.4 either side of 3.5 above the landing.
            Assert.InRange(ys.Min(), REAL_LANDING.y + 3.5f - 0.4f, REAL_LANDING.y + 3.5f - 0.35f);
            Assert.InRange(ys.Max(), REAL_LANDING.y + 3.5f + 0.35f, REAL_LANDING.y + 3.5f + 0.4f);
            // DeltaAngle gives the signed turn within ±180, and the arrow has turned 144° across
            // the 80 frames.
            Assert.InRange(Mathf.DeltaAngle(yaw0, arrow.localEulerAngles.y), 143.9f, 144.1f);
            foreach (List<float> l in lengths)
            {
                Assert.All(l, y => Assert.InRange(y, 1.3f, 1.8f));
                // Each jet's length stays within 1.3 to 1.8 but varies by more than 0.1, and two
                // jets' sequences differ, so they flicker separately.
                Assert.True(l.Max() - l.Min() > 0.1f);
            }
            Assert.NotEqual(lengths[0], lengths[1]);
        }
    }
}
