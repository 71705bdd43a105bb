// The Climbing Car gadgets (C1-C11), played in the host: get into the road car, press the number
// keys, hold W A S D, look where the grapple should go.
using System.IO;
using System.Linq;
using SolviZa;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts a fresh session with Start, drives it with Run command strings that are
    /// played in order, and then checks the log through Logged and Count, the screen text through
    /// OnScreen, and the objects in the scene.
    /// </summary>
    public class ClimbingCarTests : Play
    {
        // In the road car by the base, gadgets unlocked unless other save lines are given.
        private CarRig InCar(params string[] save)
        {
            // With no arguments the save holds just "orbDone=1", which C3 shows is what unlocks
            // the gadgets; any lines that are passed in replace it, so InCar("orbDone=0") gives a
            // locked car.
            Start(save.Length > 0 ? save : new[] { "orbDone=1" });
            Run("wait 0.5", "tp -42 0 741", "drive", "wait 0.5");
            return Car.GetComponent<CarRig>();
        }

        /// <summary>
        /// Read again from the host on every access, so after the car is destroyed in C8 this gives
        /// the current state rather than a car cached earlier.
        /// </summary>
        private PlayerVehicleRoad Car { get { return Host.World.Car; } }
        private Vector3 CarAt { get { return Car.transform.position; } }
        private Transform Part(string name) { return Car.transform.Find(name); }

        [Fact]
        public void C1_LoadLogsTheKeysAndRunsOnAHiddenRunner()
        {
            Start();
            Assert.True(Logged("Climbing Car loaded! Keys while driving: 1 truck, 2 legs, 3 grapple, 4 let go, 5 raft, 6 jet"));
            // Single fails the test if the plugin's own scene has no root object with a Runner, or
            // has more than one.
            Runner runner = Host.Plugins[0].gameObject.scene.GetRootGameObjects().Select(g => g.GetComponent<Runner>()).Single(r => r != null);
            Assert.Equal("ClimbingCar_Runner", runner.name);
            Assert.Equal(HideFlags.HideAndDontSave, runner.gameObject.hideFlags);
            Assert.NotNull(runner.GetComponent<SkyRocket>());
            Run("wait 0.5");
            Assert.True(Logged("Climbing Car: found the game's cars"));
        }

        [Fact]
        public void C2_TheCarYouDriveGetsARigAndLeavingTurnsItOff()
        {
            Start("orbDone=1");
            Run("wait 0.5");
            // The scan before the player drives sees both cars in the world, with only the other
            // one driven.
            Assert.True(Logged("Climbing Car: 2 cars around, 1 with a driver, none driven by you"));
            Run("tp -42 0 741", "drive", "wait 0.5");
            CarRig rig = Car.GetComponent<CarRig>();
            Assert.True(rig.Driving);
            Assert.True(Logged("Climbing Car: CLIMBING CAR ready!"));
            // Only the car the player is driving gets a rig; the remote car stays without one.
            Assert.Null(Host.World.RemoteCar.GetComponent<CarRig>());
            Run("press E", "wait 0.5");
            Assert.True(Logged("[Game] Player gets out of Car"));
            Assert.False(rig.Driving);
            // Once the player has left, key 1 must not extend the bed, because the rig reports
            // that it is no longer driving.
            Run("press 1", "wait 1");
            Assert.False(Part("ClimbingCar_TruckBed").gameObject.activeSelf);
            // the car count changes: logged at the next scan
            Run("damage 0", "wait 0.5");
            Assert.True(Logged("Climbing Car: 1 cars around, 1 with a driver, none driven by you"));
        }

        [Fact]
        public void C3_GadgetsUnlockOnlyWithOrbDoneInTheSave()
        {
            InCar("orbDone=0");
            Run("press 1", "wait 1");
            Assert.True(OnScreen("This car has NO GADGETS yet..."));
            Assert.False(Logged("TRUCK BACK"));
            Assert.False(Part("ClimbingCar_TruckBed").gameObject.activeSelf);
            // The save is rewritten while the session runs, and the 3 s wait before the next press
            // leaves time for the new save lines to take effect without a restart.
            File.WriteAllLines(SaveFile, new[] { "hatDone=1", "orbDone=1" });
            Run("wait 3", "press 1", "wait 1");
            Assert.True(Logged("Climbing Car: TRUCK BACK: out!"));
            Assert.True(OnScreen("CLIMBING CAR"));
            File.Delete(SaveFile);
            Run("wait 3", "press 1", "wait 1");
            Assert.True(OnScreen("This car has NO GADGETS yet..."));
            // After the save is deleted the bed is still out, yet key 1 only shows the locked
            // message, so the unlock check runs before a fold can start.
            Assert.False(Logged("Truck back: folded away"));
        }

        [Fact]
        public void C4_HelpShowsTheKeysTheStatesTheDamageAndTheFallingCountdown()
        {
            InCar();
            foreach (string k in new[] { "CLIMBING CAR", "1  truck back", "2  legs", "3  grapple pod (where you look)", "4  let go of the rope",
                                         "5  raft (in water)", "6  jet", "7  get out of the car", "Parts damage: 0%" })
                Assert.True(OnScreen(k), k);
            // The damage argument reads as the health that is left: "damage 50" shows 50%, and
            // "damage 30" in C11 shows 100 − 30 = 70%.
            Run("press 1", "press 2", "damage 50", "wait 1.5");
            Assert.True(OnScreen("1  truck back (OUT)"));
            Assert.True(OnScreen("2  legs (OUT: W A S D)"));
            Assert.True(OnScreen("Parts damage: 50%"));
            // The car falls from 40 m after the legs are put away: 0.6 s into the fall the screen
            // shows 2, and 0.5 s later it shows 1.
            Run("press 2", "wait 1", "tp -40 40 745", "wait 0.6");
            Assert.True(OnScreen("FALLING!  Pod in 2..."));
            Run("wait 0.5");
            Assert.True(OnScreen("FALLING!  Pod in 1..."));
        }

        [Fact]
        public void C5_TruckBackSlidesOutBehindSolidOnlyWhenFullyOut()
        {
            InCar();
            Transform bed = Part("ClimbingCar_TruckBed");
            // The true argument counts colliders on inactive children too, since the bed is hidden
            // until key 1 is pressed.
            Collider[] cols = bed.GetComponentsInChildren<Collider>(true);
            Assert.Equal(4, cols.Length);
            Run("press 1", "wait 0.3");
            Assert.True(bed.gameObject.activeSelf);
            // While the bed is sliding it is shown but not solid; by 0.9 s all four colliders are
            // on.
            Assert.All(cols, c => Assert.False(c.enabled));
            Run("wait 0.6");
            Assert.True(Logged("Climbing Car: TRUCK BACK: out!"));
            Assert.All(cols, c => Assert.True(c.enabled));
            Assert.InRange(bed.position.z, 742.5f, 743.5f);   // the rear of the car is at z 742.9
            // The lowest collider edge has to sit between 740.4 and 740.7, with the bed's own
            // position between 742.5 and 743.5.
            Assert.InRange(cols.Min(c => c.bounds.min.z), 740.4f, 740.7f);
            Run("press 1", "wait 0.2");
            Assert.True(Logged("Climbing Car: Truck back: folded away"));
            // Folding makes the bed lose its colliders at once, by 0.2 s, and the bed is hidden
            // only after a further 0.6 s.
            Assert.All(cols, c => Assert.False(c.enabled));
            Run("wait 0.6");
            Assert.False(bed.gameObject.activeSelf);
        }

        [Fact]
        public void C6_LegsClimbTheWallAndHoldThere()
        {
            InCar();
            // The car starts 8 m from the wall face at z 770, close enough for the legs to grip.
            Run("tp -40 0 762", "press 2");
            Assert.True(Logged("Climbing Car: LEGS OUT! Drive anywhere: W A S D"));
            Run("down W", "wait 3", "up W", "wait 0.2");
            Assert.InRange(CarAt.y, 8f, 24f);
            Assert.InRange(CarAt.z, 767f, 770f);                 // on the wall's face at z 770
            Assert.True(Car.transform.forward.y > 0.95f);        // nose up the wall
            float y = CarAt.y;
            Run("wait 1");
            // With a precision of 1, xUnit compares the two heights rounded to one decimal, so the
            // car may drift by about 0.05 m at most.
            Assert.Equal(y, CarAt.y, 1);                          // legs hold it there
            Assert.True(OnScreen("2  legs (OUT: W A S D)"));
        }

        [Fact]
        public void C6_LegsNeedASurfaceGetOffOnFlatGroundAndLetGoInTheAir()
        {
            InCar();
            // The car is 6 m up in open air, with neither wall nor ground close, so the legs are
            // refused.
            Run("tp -40 6 745", "press 2", "wait 0.1");
            Assert.True(Logged("Climbing Car: Get close to a wall or the ground first!"));
            Run("wait 1.5", "press 2", "down W", "wait 1", "up W");
            Assert.True(Logged("LEGS OUT!"));
            // Starting from z 745, one second of W has to carry the car 4 to 11 m forward along
            // the ground.
            Assert.InRange(CarAt.z, 749f, 756f);                 // walked along the ground
            Run("wait 1.2");
            Assert.True(Logged("Climbing Car: Up on the ground! Legs away."));
            Assert.All(Car.GetComponentsInChildren<WheelCollider>(), w => Assert.True(w.enabled));
            Run("press 2", "wait 0.1", "tp -40 60 745", "wait 0.6");
            // The lost-grip message may not come within 0.6 s of the 60 m teleport, and must come
            // by 0.9 s.
            Assert.False(Logged("Lost grip!"));
            Run("wait 0.3");
            Assert.True(Logged("Climbing Car: Lost grip! (the hook shoots again if you keep falling)"));
            Assert.True(Car.GetComponent<Rigidbody>().useGravity);
        }

        [Fact]
        public void C7_GrappleFliesWhereYouLookHooksAndReelsUntilTheLegsTakeOver()
        {
            InCar();
            Run("look -40 10 770", "press 3", "wait 0.4");
            Assert.True(Logged("Climbing Car: SENTRY STAND UP! Aiming..."));
            Transform pod = Named("Pod").Single();
            Assert.True(pod.gameObject.activeInHierarchy);
            // The pod has to sit more than 2.5 m above the car's origin while it is aiming.
            Assert.True(pod.position.y > CarAt.y + 2.5f);       // on the raised turret
            Run("wait 1");
            Assert.True(Logged("Climbing Car: GRAPPLE AWAY!"));
            Assert.True(Logged("Climbing Car: HOOKED! The hook EXTENDS... and PULLS!"));
            Assert.True(Logged("[Game] Car is indestructible"));
            // The hook point is 0.35 m short of the wall at z 770: 770 − 0.35 = 769.65.
            Assert.True(Vector3.Distance(pod.position, new Vector3(-40f, 10f, 769.65f)) < 0.05f);
            ConfigurableJoint joint = Car.GetComponent<ConfigurableJoint>();
            float len = joint.linearLimit.limit;
            Run("wait 2");
            // The rope length is measured over 2 s at the 5 m/s the comment names; ideal reeling
            // would give 10 m, and the range 7.5 to 9.5 allows for less.
            Assert.InRange(len - joint.linearLimit.limit, 7.5f, 9.5f);   // reeled in 5 m/s
            // 769.65 − 3.7 = 765.95, which lies inside the checked range.
            Assert.InRange(joint.connectedAnchor.z, 765.9f, 766f);   // the arm out of the hook: 0.35 m + the 3.7 m standoff
            Run("wait 4");
            Assert.True(Logged("Climbing Car: LEGS OUT! Drive anywhere: W A S D"));
            Assert.True(Logged("[Game] Car can be destroyed again"));
            // Four seconds later the legs have taken over, so the joint is gone and the car can be
            // destroyed again.
            Assert.True(joint == null);
        }

        [Fact]
        public void C7_GrappleFiresByItselfWhenFallingLetsGoOnFourGivesUpAfter14s()
        {
            InCar();
            // falling for 1.5 s: the pod flies back to where the car last stood
            Run("tp -40 40 700", "wait 1.4");
            // The grapple does not fire by itself within 1.4 s of falling, and it has fired by 2.3
            // s.
            Assert.False(Logged("SENTRY STAND UP!"));
            Run("wait 0.9");
            Assert.True(Logged("Climbing Car: SENTRY STAND UP! Aiming..."));
            Run("wait 1");
            Transform pod = Named("Pod").Single();
            Assert.True(Logged("HOOKED!"));
            Assert.True(Vector3.Distance(pod.position, new Vector3(-40f, 0.35f, 745f)) < 0.1f);
            Run("press 4", "wait 0.1");
            Assert.True(Logged("Climbing Car: Let go of the rope!"));
            Assert.Null(Car.GetComponent<ConfigurableJoint>());
            Assert.True(Logged("[Game] Car can be destroyed again"));
            // back on land; looking at the sky hooks nothing
            Run("wait 1", "tp -40 0 745", "look -40 300 760", "press 3", "wait 0.1");
            // A look straight up at the sky gives nothing to hook, so key 3 is refused and no rope
            // is made.
            Assert.True(Logged("Climbing Car: Look at a wall or the ground to hook it!"));
            // ground 80 m off: the rope can't be reeled in within 14 s
            Run("look 40 0 745", "press 3", "wait 15");
            // Two hooks: the one fired by itself during the fall and this one. The give-up message
            // has not come 15 s after the press but has come by 16.5 s.
            Assert.Equal(2, Count("HOOKED!"));
            Assert.False(Logged("Couldn't reach the wall..."));
            Run("wait 1.5");
            Assert.True(Logged("Climbing Car: Couldn't reach the wall..."));
            Assert.Null(Car.GetComponent<ConfigurableJoint>());
        }

        [Fact]
        public void C8_RaftUnfoldsInTheLakeSteersDoesNotSinkAndFoldsOnLand()
        {
            InCar();
            Run("tp -40 0 712", "press 5", "wait 2");
            CarRig rig = Car.GetComponent<CarRig>();
            Assert.True(Logged("Climbing Car: RAFT MODE! Sides out, tarp up. Drive with W A S D"));
            Assert.True(rig.IsRafting);
            // Afloat means between −0.45 and −0.15, far above the lake bed at −3.
            Assert.InRange(CarAt.y, -0.45f, -0.15f);             // afloat, not on the bed at -3
            Transform raft = Part("ClimbingCar_Raft");
            // The sides have to be within 1° of flat, and the tarp scaled to at least 0.99 of its
            // height.
            Assert.True(Quaternion.Angle(raft.Find("LeftSide").localRotation, Quaternion.identity) < 1f);   // sides out flat
            Assert.True(raft.Find("BackDeck/Tarp").localScale.y > 0.99f);
            Assert.All(raft.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));
            Run("wait 4");
            Assert.True(Logged("[Game] Car is in the water"));
            // The water check has seen the car, yet 6 s afloat must not sink it.
            Assert.False(Logged("under water too long"));
            Run("down W", "down A", "wait 1", "up A", "wait 1");
            Assert.True(Car.transform.forward.x < -0.3f);        // steered left
            // Steering right and driving for 3 s more brings the raft to the shore, where it folds
            // by itself.
            Run("up W", "down D", "down W", "wait 1", "up D", "wait 2", "up W");
            Assert.True(Logged("Climbing Car: On land! The raft folds away."));
            Assert.False(rig.IsRafting);
            Run("wait 1");
            // After the fold the car stands at ground height, not dropped to the lake-bed level.
            Assert.InRange(CarAt.y, -0.05f, 0.5f);              // on the shore, not sunk into it
            Assert.False(raft.gameObject.activeSelf);
            Assert.False(Logged("under water too long"));
        }

        [Fact]
        public void C8_RaftOnlyInWaterBlocksOtherGadgetsAndASunkCarIsGone()
        {
            InCar();
            Run("press 5", "wait 0.1");
            Assert.True(Logged("Climbing Car: Raft mode only works in the WATER!"));
            // hooked to the wall from the lake: the raft drops the rope, and the car can break again
            Run("tp -40 0 705", "look -40 10 770", "press 3", "wait 2", "press 5", "wait 0.5", "press 1", "wait 0.1");
            Assert.True(Logged("[Game] Car is indestructible"));
            Assert.True(Logged("[Game] Car can be destroyed again"));
            Assert.True(Logged("Climbing Car: Fold the raft away first (5)"));
            Run("press 5", "wait 0.5");
            Assert.True(Logged("Climbing Car: Raft folded away!"));
            // Folding the raft in open water gives the car back its gravity, and after 5 s the
            // game sinks it and destroys it.
            Assert.True(Car.GetComponent<Rigidbody>().useGravity);
            Run("wait 5");
            Assert.True(Logged("[Game] Car was under water too long: it sinks and is gone"));
            Assert.True(Car == null);
        }

        [Fact]
        public void C9_JetBuildsTakesOffFliesLandsAndFoldsKeepingItsSpeed()
        {
            CarRig rig = InCar();
            // SPACE at 2 s is refused because the jet is still building; in this test building
            // ends between 2 s and 5.3 s after key 6.
            Run("tp -40 0 600", "press 6", "wait 2", "press SPACE");
            Assert.True(Logged("Climbing Car: JET MODE: building the jet..."));
            Assert.True(Logged("Climbing Car: Wait for the jet to finish building!"));
            Assert.True(OnScreen("6  jet (SPACE take off, SHIFT boost)"));
            Run("wait 3.3", "press SPACE", "down W", "wait 1.5");
            Assert.True(Logged("Climbing Car: TAKE OFF! SPACE nose up, CTRL nose down, SHIFT boost"));
            Assert.True(rig.JetFlying);
            Assert.True(Part("ClimbingCar_Jet").gameObject.activeSelf);
            Assert.True(OnScreen("(FLYING: SPACE up, CTRL down, SHIFT boost)"));
            Run("down SPACE", "wait 0.5", "up SPACE", "wait 0.5");
            Assert.InRange(CarAt.y, 10f, 40f);
            Vector3 v = Car.GetComponent<Rigidbody>().velocity;
            // After 1.5 s on W and 0.5 s nose up, the car moves at 37 to 38.5 m/s overall, with
            // its height between 10 and 40 m.
            Assert.InRange(v.magnitude, 37f, 38.5f);
            float speed = new Vector3(v.x, 0f, v.z).magnitude;
            Run("press 6", "wait 0.1");
            Assert.True(Logged("Climbing Car: Jet mode off! (you keep your speed)"));
            Assert.False(rig.JetFlying);
            string mph = Lines.Last(l => l.StartsWith("[Game] Car top speed "));
            // The fifth space-separated word of "[Game] Car top speed X mph" is X. The flat speed
            // in m/s times 2.237 gives mph, and the new top speed has to be 1.2 to 1.27 times
            // that; for example 37 m/s gives 82.8 mph, so 99.3 to 105.1 mph.
            Assert.InRange(float.Parse(mph.Split(' ')[4], System.Globalization.CultureInfo.InvariantCulture), speed * 2.237f * 1.2f, speed * 2.237f * 1.27f);
            Run("up W", "wait 0.5");
            v = Car.GetComponent<Rigidbody>().velocity;
            // Half a second after W is let go, the car keeps more than 95% of its flat speed.
            Assert.True(new Vector3(v.x, 0f, v.z).magnitude > 0.95f * speed);
            Run("wait 3");
            // Within 3 s the top speed is back to the normal 45 mph and the jet parts are hidden.
            Assert.True(Logged("[Game] Car top speed back to 45 mph"));
            Assert.False(Part("ClimbingCar_Jet").gameObject.activeSelf);
        }

        [Fact]
        public void C9_JetPitchesBoostsTurnsLandsAndBlocksTheOtherGadgets()
        {
            CarRig rig = InCar();
            Run("tp -40 0 600", "press 6", "wait 1", "press 1", "press 2", "wait 0.1");
            // While the jet is building, both key 1 and key 2 are refused, each with the same
            // message.
            Assert.Equal(2, Count("Climbing Car: Turn jet mode off first (6)"));
            // 1 + 0.1 + 4.2 = 5.3 s after key 6, the same build time that C9 waits before it takes
            // off.
            Run("wait 4.2", "press SPACE", "wait 1");
            Rigidbody rb = Car.GetComponent<Rigidbody>();
            Run("down CTRL", "wait 0.7", "up CTRL", "wait 0.1");
            Assert.True(rb.velocity.y < -3f);                     // nose down
            Run("wait 1");
            Assert.True(Logged("Climbing Car: Landed! (SPACE to take off again)"));
            Assert.False(rig.JetFlying);
            Run("press SPACE", "down SHIFT", "wait 1.5");
            Assert.True(rig.JetFlying);
            // Boosting makes the car faster than the 37 to 38.5 m/s seen without SHIFT in the test
            // above.
            Assert.True(rb.velocity.magnitude > 40f);            // boost
            Run("up SHIFT", "down A", "wait 1", "up A", "wait 0.1");
            Assert.True(Car.transform.forward.x < -0.5f);         // turned left
            Run("down SPACE", "wait 0.6");
            Assert.True(rb.velocity.y > 10f);                     // nose up
            Run("up SPACE", "press 6", "wait 4");
            Run("press 1", "wait 0.1");
            // After the jet folds, key 1 works again.
            Assert.True(Logged("Climbing Car: TRUCK BACK: out!"));   // folded away: a car again
        }

        [Fact]
        public void C10_SevenGetsThePlayerOutThroughEvacuateAll()
        {
            CarRig rig = InCar();
            Run("press 7", "wait 0.5");
            Assert.True(Logged("[Game] Player gets out of Car"));
            Assert.True(Logged("Climbing Car: Out you go!"));
            Assert.Null(Host.Driving);
            Assert.Null(Host.Player.transform.parent);
            Assert.False(rig.Driving);
        }

        [Fact]
        public void C11_DamageScorchesBendsBreaksFoldsTheBackAndStopsTheJet()
        {
            InCar();
            Run("press 1", "wait 1");
            Transform bed = Part("ClimbingCar_TruckBed");
            Renderer[] bedParts = bed.GetComponentsInChildren<Renderer>(true);
            Quaternion[] before = bedParts.Select(r => r.transform.localRotation).ToArray();
            Run("damage 30", "wait 1.8");
            Assert.True(Logged("Climbing Car: CRUNCH! The truck back is too damaged. It folds away."));
            // "damage 30" leaves 70% damage.
            Assert.True(OnScreen("Parts damage: 70%  (pieces falling off!)"));
            Assert.True(OnScreen("1  truck back (BROKEN: 60% damage)"));
            var mpb = new MaterialPropertyBlock();
            for (int i = 0; i < bedParts.Length; i++)
            {
                bedParts[i].GetPropertyBlock(mpb);
                Color c = mpb.GetColor("_Color"), was = bedParts[i].sharedMaterial.color;
                // The check takes the sums of the three colour channels. It asks that the tint has
                // moved 20 to 60% of the way from the material's colour to the brown; for white,
                // 3.0 − 0.31 = 2.69, so the tinted sum must lie between 1.39 and 2.46. Parts whose
                // colour is within 0.3 of the brown are skipped.
                float full = was.r + was.g + was.b - 0.31f;      // to the scorched brown
                if (full > 0.3f) Assert.InRange((was.r + was.g + was.b - c.r - c.g - c.b) / full, 0.2f, 0.6f);
                Assert.True(Quaternion.Angle(before[i], bedParts[i].transform.localRotation) > 1f, "bent");
            }
            Run("press 1", "wait 0.1");
            Assert.True(Logged("Climbing Car: The truck back is too damaged! (fix your car)"));
            // The jet is built by 5.4 s, and "damage 5" then raises the damage to 95%.
            Run("press 6", "wait 5.4", "damage 5", "wait 0.5");   // the damage eases in over 0.42 s: the last pieces are in the air
            Rigidbody[] pieces = Object.FindObjectsOfType<Rigidbody>().Where(r => r.name.EndsWith("(Clone)")).ToArray();
            Assert.NotEmpty(pieces);
            // Broken-off pieces are clones with their own Rigidbody and have no parent, so they no
            // longer move with the car.
            Assert.All(pieces, p => Assert.Null(p.transform.parent));
            float[] y = pieces.Select(p => p.position.y).ToArray();
            Run("wait 0.5");
            // At least one piece has to drop more than 0.1 m within 0.5 s.
            Assert.Contains(pieces.Select((p, i) => y[i] - p.position.y), d => d > 0.1f);   // they fall
            Assert.True(Logged("Climbing Car: The jet is too wrecked! Jet mode off."));
            Assert.True(OnScreen("6  jet (BROKEN: 90% damage)"));
            Run("press 6", "wait 0.1");
            Assert.True(Logged("Climbing Car: The jet is too wrecked to fly! (fix your car)"));
        }

        [Fact]
        public void C11_JetBreaksInTheAirAndARepairedCarGetsItsPartsBack()
        {
            CarRig rig = InCar();
            Run("tp -40 0 600", "press 6", "wait 5.3", "press SPACE", "wait 1.5");
            Assert.True(rig.JetFlying);
            // "damage 8" means 92% damage while flying, which breaks the jet in the air, turns
            // gravity back on and knocks off at least one bed or raft part.
            Run("damage 8", "wait 2");
            Assert.True(Logged("Climbing Car: THE JET BROKE! You're falling!"));
            Assert.False(rig.JetFlying);
            Assert.True(Car.GetComponent<Rigidbody>().useGravity);
            Renderer[] parts = Part("ClimbingCar_TruckBed").GetComponentsInChildren<Renderer>(true)
                .Concat(Part("ClimbingCar_Raft").GetComponentsInChildren<Renderer>(true)).ToArray();
            Assert.Contains(parts, r => !r.gameObject.activeSelf);   // broken off
            // "damage 100" brings the damage back to 0%, and within 3.5 s every part that broke
            // off is shown again.
            Run("damage 100", "wait 3.5");
            Assert.True(OnScreen("Parts damage: 0%"));
            Assert.All(parts, r => Assert.True(r.gameObject.activeSelf));
            Run("press 1", "wait 0.1");
            Assert.True(Logged("Climbing Car: TRUCK BACK: out!"));
        }
    }
}
