// Secret Lab part two (S11-S15), played in the host from a save that holds part one's flags: the
// glitchy door, the hat powers, the USB override, the orb and the sneak out, the orb into a car.
using System.Collections;
using System.Linq;
using System.Reflection;
using Game;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part two's tests run from a save, mostly Hat plus later flags, and several seed Unity's
    /// random numbers first so random choices repeat between runs. They read the quest's private
    /// fields and its bots through reflection, and as in part one, Lines spans every Start in a
    /// test.
    /// </summary>
    public class SecretLabPartTwoTests : Play
    {
        // Part one done: the hat is made and worn.
        static readonly string[] Hat = { "panelFlipped=1", "hasButton=1", "secOpen=1", "buttonIn=1", "seenLab=1", "visitedLab=1", "readNote=1",
            "readBoard=1", "hasTube=1", "spaceOpen=1", "hasArm=1", "hasWelder=1", "onTable=1", "hatMade=1", "hatOn=1" };
        /// <summary>
        /// Returns the part-one flags followed by the extra ones, as further save lines.
        /// </summary>
        static string[] With(params string[] more) { return Hat.Concat(more).ToArray(); }

        // The door's hinge line at the panel's middle height, and a spot 2 m in front of it.
        static readonly Vector3 Hinge = new Vector3(World.DOOR_AT.x, World.BASE_Y + 1.2f, World.DOOR_AT.z);
        /// <summary>
        /// BeforeDoor is within the USB arm's reach and LookAtDoor aims at the door; 890.6, 1.1 m
        /// further back, is out of reach.
        /// </summary>
        const string BeforeDoor = "tp -141.5 223.6 891.7", LookAtDoor = "look -141.2 224.8 893.72";
        /// <summary>
        /// 2 m in front of the orb case along -z, looking at the case 1 m above the feet.
        /// </summary>
        const string AtCase = "tp -141.4 223.6 899.4", LookAtCase = "look -141.4 224.6 901.4";

        // The game's big elevator carries its cabin, with the player on its floor, up to each height.
        void RideBigLift(params float[] heights)
        {
            // The cabin is moved first, then the player is set 0.15 m above it on its floor; 0.1 s
            // at each height lets the quest see the player there.
            Transform lift = Host.World.BigElevator.liftItself;
            foreach (float y in heights)
            {
                lift.position = new Vector3(lift.position.x, y, lift.position.z);
                Host.Teleport(new Vector3(World.BIG_FLOOR1.x, y + 0.15f, World.BIG_FLOOR1.z));
                Run("wait 0.1");
            }
        }
        // Puts the first bot at a spot, driving along dir (as it would after picking that way).
        void SendBot(Vector3 at, Vector3 dir)
        {
            // bots is the quest's private list; the entry is read and changed through its public
            // fields t, dir, pause and travel.
            object b = Q<IList>("bots")[0];
            System.Type t = b.GetType();
            Transform bt = (Transform)t.GetField("t").GetValue(b);
            bt.position = at;
            bt.rotation = Quaternion.LookRotation(dir);
            t.GetField("dir").SetValue(b, dir);
            t.GetField("pause").SetValue(b, 0f);
            t.GetField("travel").SetValue(b, 0f);
        }
        /// <summary>
        /// Vector3 is a struct, so a and b are copies and zeroing y leaves the caller's vectors
        /// alone; the result is the distance in the ground plane.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        // ---- S11 the glitchy door ----

        [Fact]
        public void GlitchyDoorIsFoundSpinsAboutItsHingeFlickersAndPushesThePlayerAway()
        {
            Random.InitState(11);
            Start();
            Rigidbody door = Host.World.Door;
            // From the start position the door is found within a second; from -40 0 745 it is not
            // (rule test below).
            Run("wait 1");
            Assert.True(Logged("Secret Lab: found the glitchy door"));
            Light lamp = door.GetComponentInChildren<Light>();
            Quaternion was = door.rotation;
            var seen = new System.Collections.Generic.HashSet<float>();
            // Over 50 frames the lamp takes only the two intensities 0.2 and 3, and the door stays
            // within 1 mm of its spot.
            for (int i = 0; i < 50; i++) { Host.Frame(); seen.Add(lamp.intensity); Assert.True(Vector3.Distance(door.position, World.DOOR_AT) < 0.001f); }
            Assert.Equal(new[] { 0.2f, 3f }, seen.OrderBy(x => x));
            // It has turned more than 10 degrees while its up axis stays vertical, so it only
            // turns about the vertical hinge.
            Assert.True(Quaternion.Angle(was, door.rotation) > 10f);
            Assert.True(Vector3.Angle(door.transform.up, Vector3.up) < 0.1f);

            // Stepping up to the door without the hat gives the first-meeting line and saves
            // sawDoor.
            Run("tp -141.5 223.6 893", "wait 0.1");
            Assert.True(Logged("The door is GLITCHING! It won't let you in... you need a HAT first!"));
            Assert.Equal("1", Saved("sawDoor"));
            Run("wait 0.5");
            // Within half a second the player is pushed more than 1.4 m from the hinge, back
            // towards lower z.
            Assert.True(Flat(Me, Hinge) > 1.4f);
            Assert.True(Me.z < 893f);
        }

        // ---- S12 the hat powers ----

        [Fact]
        public void HatGrabsAndThrowsASmallThingCarriesACarAndWalksUpAWall()
        {
            Start(Hat);
            Rigidbody box = Host.World.Prop, car = Host.World.Car.GetComponent<Rigidbody>();
            Run("wait 1.2", "look -141 223.8 872", "press H", "wait 0.5");
            Transform claw = Q<Transform>("clawRod");
            Transform[] arms = Q<Transform[]>("bigArm");
            Assert.True(Logged("The hat GRABBED it! (H again to throw)"));
            Transform hat = Q<Transform>("wornHat");
            Vector3 ahead = Vector3.ProjectOnPlane(Host.World.Camera.transform.forward, Vector3.up).normalized;
            // The held prop's centre of mass sits above the worn hat by 0.3 times its scale plus
            // 1.1 m, and 0.4 m ahead along the camera's flat heading; with a scale of about 0.968
            // that is about 1.39 m up.
            Assert.True(Vector3.Distance(box.worldCenterOfMass, hat.position + Vector3.up * (0.3f * hat.localScale.y + 1.1f) + ahead * 0.4f) < 0.1f);
            Assert.True(claw.gameObject.activeSelf);
            Run("press H", "wait 0.1");
            Assert.True(Logged("THROW!"));
            // The throw gives it more than 8 m/s across the ground, and the claw is put away.
            Assert.True(new Vector3(box.velocity.x, 0f, box.velocity.z).magnitude > 8f);
            Assert.False(claw.gameObject.activeSelf);

            // From -44 0 745, aimed at the car, B lifts it more than 3 m up and holds it within 2
            // m of the player across the ground.
            Run("tp -44 0 745", "look -40 1 745", "press B", "wait 1");
            Assert.True(Logged("BIG ARMS! You grabbed a CAR! (B again to throw it)"));
            Assert.True(car.position.y > 3f && Flat(car.worldCenterOfMass, Me) < 2f);
            Assert.All(arms, a => Assert.True(a.gameObject.activeSelf));
            Run("press B", "wait 0.1");
            Assert.Equal(2, Count("THROW!"));
            // Thrown along the look direction, +x, at more than 12 m/s; 1.5 s later it has landed
            // past x -30.
            Assert.True(car.velocity.x > 12f);
            Assert.All(arms, a => Assert.False(a.gameObject.activeSelf));
            Run("wait 1.5");
            Assert.True(car.position.y < 0.05f && car.position.x > -30f);

            // Facing a surface 2.4 m ahead and aiming up, V starts wall walking and turns off the
            // hip's gravity.
            Run("tp -40 0 768.6", "look -40 30 771", "press V");
            Assert.True(Logged("BIG ARMS: walk on ANYTHING! W A S D   (V or SPACE lets go)"));
            Assert.False(Host.World.Player.GetHipRigidbody().useGravity);
            Run("down W", "wait 1", "up W");
            // Holding W for a second climbs more than 4 m while z stays at 768.7, so the player
            // moves up the surface and not into it.
            Assert.True(Me.y > 4f && Mathf.Abs(Me.z - 768.7f) < 0.1f);
            Assert.True(arms[0].gameObject.activeSelf);
            // SPACE lets go: gravity returns, the player is below 1 m within 2.5 s and the arms
            // are hidden.
            Run("press SPACE", "wait 2.5");
            Assert.True(Host.World.Player.GetHipRigidbody().useGravity);
            Assert.True(Me.y < 1f);
            Assert.False(arms[0].gameObject.activeSelf);
        }

        // ---- S13 the USB override ----

        [Fact]
        public void UsbArmOverridesTheDoorAndItSwingsOpen()
        {
            // sawDoor is set, so the door shows the override prompt.
            Start(With("sawDoor=1"));
            Rigidbody door = Host.World.Door;
            Run("wait 1.2", BeforeDoor, LookAtDoor, "wait 0.1");
            Assert.True(OnScreen("J   OVERRIDE the door with the hat's USB arm"));
            // One second after J the progress shows 8%.
            Run("press J", "wait 1");
            Assert.True(Logged("The hat's USB arm comes out..."));
            Assert.True(OnScreen("OVERRIDING... 8%"));
            Assert.True(Q<Transform>("usbRod").gameObject.activeSelf);
            Run("wait 2.1");
            // The door is still shut 3.1 s after J and open at 3.25 s, when doorOpen is saved.
            Assert.Null(Saved("doorOpen"));
            Run("wait 0.15");
            Assert.Equal("1", Saved("doorOpen"));
            Assert.True(Logged("ACCESS GRANTED! The hat's USB OVERRODE the door!"));
            Quaternion opened = door.rotation;
            Run("wait 2");
            // In the next 2 s it swings between 70 and 110 degrees and comes to rest on its hinge,
            // and the USB rod is put away.
            Assert.InRange(Quaternion.Angle(opened, door.rotation), 70f, 110f);
            Assert.True(door.angularVelocity.magnitude < 0.05f);
            Assert.True(Vector3.Distance(door.position, World.DOOR_AT) < 0.001f);
            Assert.False(Q<Transform>("usbRod").gameObject.activeSelf);
            Assert.True(OnScreen("The door is open... what's in that room?"));
        }

        // ---- S14 the orb and the sneak out ----

        [Fact]
        public void OrbBringsTheAlarmAndBotsThatCatchYouAndTheBigElevatorIsTheWayOut()
        {
            Random.InitState(14);
            Start(With("sawDoor=1", "doorOpen=1"));
            // The first J opens the case, the second takes the orb and starts the alarm.
            Run("wait 1.6", AtCase, LookAtCase, "wait 0.1", "press J");
            Assert.True(Logged("The container opens... THE ORB!"));
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("hasOrb"));
            Assert.True(OnScreen("INTERCOM:") && OnScreen("WARNING! WARNING! SOMEONE HAS GOT THE ORB! BE ON THE LOOKOUT FOR HIM!"));
            // Three seconds on, one bot is 6 to 12 m away on the floor and under half size; half a
            // second later it is full size, then moves more than 0.3 m in half a second.
            Run("wait 3");
            Transform bot = Named("SecurityBot").Single();
            Assert.InRange(Flat(bot.position, Me), 6f, 12f);
            Assert.Equal(World.BASE_Y, bot.position.y, 2);
            Assert.True(bot.localScale.x < 0.5f);
            Run("wait 0.5");
            Assert.Equal(1f, bot.localScale.x, 2);
            Vector3 from = bot.position;
            Run("wait 0.5");
            Assert.True(Vector3.Distance(from, bot.position) > 0.3f);

            // Standing 3 m in front of the bot gets the player caught within a second: the orb
            // goes back, every bot is removed and the player is put back in front of the case.
            Vector3 ahead = bot.position + bot.forward * 3f;
            Host.Teleport(ahead);
            Run("wait 1");
            Assert.True(Logged("CAUGHT! The security bots took the ORB back! (try again: sneak!)"));
            Assert.Null(Saved("hasOrb"));
            Assert.Empty(Named("SecurityBot"));
            Assert.True(Flat(Me, new Vector3(-141.4f, 0f, 899.6f)) < 0.3f);

            // One J at the case is enough to carry the orb again, and stepping onto the big lift's
            // spot brings six bots.
            Run(LookAtCase, "wait 0.1", "press J", "tp -92.61 169.86 856.67", "wait 0.1");
            Assert.True(Logged("THE BOTS ARE COMING! Ride the elevator UP!"));
            Assert.Equal(6, Named("SecurityBot").Length);
            // Lift heights 180 and 200 bring the line about the bots jumping; 233 is not yet an
            // escape and all six remain; at 235 the escape is saved and the bots are removed.
            RideBigLift(180f, 200f);
            Assert.True(Logged("The bots look up at you and JUMP... but they can't get up! You're using the elevator!"));
            RideBigLift(220f, 233f);
            Assert.Null(Saved("escaped"));
            Assert.Equal(6, Named("SecurityBot").Length);
            RideBigLift(235f);
            Assert.Equal("1", Saved("escaped"));
            Assert.True(Logged("You ESCAPED with the ORB! Now go to your CAR and put it in the trunk!"));
            Assert.Empty(Named("SecurityBot"));
        }

        // ---- S15 the orb into a car ----

        [Fact]
        public void OrbGoesIntoTheTrunkTheCarGlitchesAndItsVoiceSetsOrbDone()
        {
            Random.InitState(15);
            // The escape is saved, so the orb is carried and the trunk can be opened.
            Start(With("sawDoor=1", "doorOpen=1", "caseOpen=1", "hasOrb=1", "escaped=1"));
            Transform car = Host.World.Car.transform;
            // The car's child count before the glitch.
            int parts = car.childCount;
            Run("wait 1.2", "tp -40 0 741", "look -40 1 745", "wait 0.6");
            Assert.True(OnScreen("J   open the TRUNK and put the ORB in"));
            Vector3 still = car.position;
            // Putting the orb in removes the orb object, adds 12 children to the car and moves it.
            Run("press J", "wait 1");
            Assert.True(Logged("You open the trunk and put the ORB in..."));
            Assert.Empty(Named("TheOrb"));
            Assert.Equal(parts + 12, car.childCount);
            Assert.True(car.position != still);
            // The 12 added children's active states are sampled now and 0.1 s later; they must
            // differ, so they switch on and off.
            bool[] on = Enumerable.Range(parts, 12).Select(i => car.GetChild(i).gameObject.activeSelf).ToArray();
            Run("wait 0.1");
            Assert.NotEqual(on, Enumerable.Range(parts, 12).Select(i => car.GetChild(i).gameObject.activeSelf).ToArray());
            // By 6.5 s after J the glitch has stopped and the 12 children are gone.
            Run("wait 5.5");
            Assert.True(Logged("...it stopped. Go back and close the TRUNK (J)"));
            Assert.Equal(parts, car.childCount);
            Assert.True(OnScreen("J   close the TRUNK"));
            // Closing the trunk starts the car's voice; the first gadget line shows 2.3 s later,
            // the second not yet.
            Run("press J", "wait 0.1");
            Assert.True(OnScreen("THE CAR'S VOICE") && OnScreen("Hello! I am your car. The ORB gave me ALL MY GADGETS!"));
            Assert.False(OnScreen("1  TRUCK BACK"));
            Run("wait 2.2");
            Assert.True(OnScreen("1  TRUCK BACK: my back turns into a truck!"));
            Assert.False(OnScreen("2  SPIDER LEGS"));
            // orbDone is saved between 21.8 and 22.1 s after closing.
            Run("wait 19.5");
            Assert.Null(Saved("orbDone"));
            Run("wait 0.3");
            Assert.Equal("1", Saved("orbDone"));
            Assert.True(OnScreen("Careful: when I get damaged, my gadgets get damaged too!"));
            Assert.True(OnScreen("Your car has ALL THE GADGETS! Get in and use keys 1-7"));
        }

        // ---- the rules behind the jobs ----

        [Fact]
        public void DoorIsFoundOnlyNearItsSpotAndItsMessageFollowsTheHatTheFirstMeetingAndThreeSeconds()
        {
            // hatMade only, so the hat is not worn.
            Start("hatMade=1");
            // At -40 0 745 the door is not found within 1.5 s and stays kinematic.
            Run("tp -40 0 745", "wait 1.5");
            Assert.False(Logged("found the glitchy door"));
            Assert.True(Host.World.Door.isKinematic);
            Run("tp -145 223.6 870", "wait 1.1");
            Assert.True(Logged("Secret Lab: found the glitchy door"));
            // Each tp puts the player back at the door; a touch 2.1 s after the first meeting
            // gives no ZZZT line, one at 3.2 s does.
            Run("tp -141.5 223.6 893", "wait 2.1", "tp -141.5 223.6 893", "wait 0.1");
            Assert.Equal(1, Count("The door is GLITCHING! It won't let you in... you need a HAT first!"));
            Assert.Equal(0, Count("ZZZT!"));
            Run("wait 1", "tp -141.5 223.6 893", "wait 0.1");
            Assert.Equal(1, Count("ZZZT! The glitchy door won't let you in!"));

            // With the hat worn the door's line points to the USB arm.
            Start(Hat);
            Run("wait 1.2", "tp -141.5 223.6 893", "wait 0.1");
            Assert.True(Logged("ZZZT! Use your hat's USB arm on it! (look at the door, press J)"));

            // With the door open the player is not pushed, the lamp is off and the door stays
            // kinematic.
            Start(With("doorOpen=1"));
            Run("wait 1.2", "tp -141.5 223.6 893", "wait 0.5");
            Assert.True(Flat(Me, new Vector3(-141.5f, 0f, 893f)) < 0.01f);
            Assert.Equal(0f, Host.World.Door.GetComponentInChildren<Light>().intensity);
            Assert.True(Host.World.Door.isKinematic);
            // Lines spans all three hosts, so this one count is the worn-hat host's line: the open
            // door added none.
            Assert.Equal(1, Count("ZZZT! Use your hat's"));
        }

        [Fact]
        public void HatPowersNeedTheWornHatGrabOnlyWhatTheyMayAndDropThingsPastTheirReach()
        {
            // With the hat made but not worn, H and B log nothing at all.
            Start("hatMade=1");
            Run("wait 1.2", "look -141 223.8 872", "press H", "press B", "wait 0.3");
            Assert.DoesNotContain(Lines, l => l.Contains("GRABBED") || l.Contains("Look at"));

            Start(Hat);
            Rigidbody box = Host.World.Prop;
            const string Nothing = "Look at something to grab, then press H";
            Run("wait 1.2", "look -141 223.8 872", "press B");
            // B aimed at the prop asks for a car.
            Assert.True(Logged("Look at a CAR, then press B   (V = walk on walls)"));
            // Each of the next five H presses gives the Nothing line: a 401 kg prop, a kinematic
            // prop, the prop from further back at z 864, the prop put at z 896 past the closed
            // door, and the car.
            box.mass = 401f;
            Run("press H");
            box.mass = 8f; box.isKinematic = true;
            Run("press H");
            box.isKinematic = false;
            Run("tp -145 223.6 864", "look -141 223.8 872", "press H");
            box.position = new Vector3(-145f, 223.8f, 896f);
            Run("tp -145 223.6 891.5", "look -145 223.8 896", "press H");
            Run("tp -44 0 745", "look -40 1 745", "press H", "wait 0.1");
            Assert.Equal(5, Count(Nothing));
            Assert.False(Logged("GRABBED"));

            // With the prop beside the car, H holds it and B holds the car, both at once.
            box.position = new Vector3(-42f, 0.2f, 745f);
            Run("look -42 0.2 745", "press H", "look -40 1 745", "press B", "wait 0.5");
            Transform claw = Q<Transform>("clawRod"), arm = Q<Transform[]>("bigArm")[0];
            Assert.True(claw.gameObject.activeSelf && arm.gameObject.activeSelf);
            // 16.5 m away the claw lets go but the big arms hold; at 40 m they let go too.
            Run("tp -44 0 761.5", "wait 0.1");
            Assert.False(claw.gameObject.activeSelf);
            Assert.True(arm.gameObject.activeSelf);
            Run("tp -44 0 785", "wait 0.1");
            Assert.False(arm.gameObject.activeSelf);
        }

        [Fact]
        public void WallWalkNeedsASurfaceTogglesOnVEndsWithACarGrabAndLetsGoAfterAnUnheldSecond()
        {
            Start(Hat);
            Rigidbody hip = Host.World.Player.GetHipRigidbody();
            // 10 m up with no surface near, V only gives the hint and gravity stays on.
            Run("wait 1.2", "tp -44 10 745", "press V", "wait 1.6");
            Assert.True(Logged("Get close to a wall, a ceiling or the ground!"));
            Assert.True(hip.useGravity);
            // After the fall, V on the ground starts wall walking with the hip at 1.3 m; V again
            // ends it.
            Run("press V", "wait 1");
            Assert.False(hip.useGravity);
            Assert.Equal(1.3f, Me.y, 1);
            Run("press V");
            Assert.True(hip.useGravity);
            // A car grab ends wall walking: gravity comes back.
            Run("press V", "look -40 1 745", "press B", "wait 0.1");
            Assert.True(Logged("BIG ARMS! You grabbed a CAR!"));
            Assert.True(hip.useGravity);
            // After the throw, wall walking starts again and the player is moved 40 m up, away
            // from any surface; it still holds 0.5 s later and has let go by 0.7 s.
            Run("press B", "press V", "tp -44 40 700", "wait 0.5");
            Assert.False(hip.useGravity);
            Assert.False(Logged("You let go!"));
            Run("wait 0.2");
            Assert.True(Logged("You let go!"));
            Assert.True(hip.useGravity);
        }

        [Fact]
        public void OverrideNeedsTheHatAndTheDoorWithinReachAndASecondJDoesNotRestartIt()
        {
            // Made but not worn: no prompt, and J does nothing for 3.5 s, longer than an override
            // takes.
            Start("hatMade=1", "sawDoor=1");
            Run("wait 1.2", BeforeDoor, LookAtDoor, "wait 0.1", "press J", "wait 3.5");
            Assert.False(OnScreen("OVERRIDE"));
            Assert.Null(Saved("doorOpen"));

            Start(With("sawDoor=1"));
            // From 890.6 there is no prompt and J is ignored.
            Run("wait 1.2", "tp -141.5 223.6 890.6", LookAtDoor, "wait 0.1");
            Assert.False(OnScreen("OVERRIDE"));
            Run("press J", BeforeDoor, LookAtDoor, "wait 0.1");
            Assert.False(Logged("USB arm comes out"));
            // A second J 1.5 s into the override does not restart it: the door opens 3.25 s after
            // the first J, as in S13.
            Run("press J", "wait 1.5", "press J", "wait 1.65");
            Assert.Equal(1, Count("The hat's USB arm comes out..."));
            Assert.Null(Saved("doorOpen"));
            Run("wait 0.1");
            Assert.Equal("1", Saved("doorOpen"));
        }

        [Fact]
        public void BotsStopAtWallsSeeOnlyAheadAndNotThroughWallsAndTheAlarmGoesOnAfterAReload()
        {
            Random.InitState(7);
            // The save already holds the orb, so the alarm and a bot come back after this start.
            Start(With("sawDoor=1", "doorOpen=1", "caseOpen=1", "hasOrb=1"));
            Run("tp -145 223.6 891", "wait 0.6");
            Assert.True(OnScreen("INTERCOM:"));
            Assert.Single(Named("SecurityBot"));
            // Sent along -z from z 896, the bot stops between 894.6 and 894.8 and turns 20 to 90
            // degrees off its heading.
            SendBot(new Vector3(-145f, World.BASE_Y, 896f), Vector3.back);
            Run("wait 1.5");
            Transform bot = Named("SecurityBot").Single();
            Assert.InRange(bot.position.z, 894.6f, 894.8f);
            Assert.InRange(Vector3.Angle(bot.forward, Vector3.back), 20f, 90f);
            // From z 886, driving away from the player at 891, it does not catch them.
            SendBot(new Vector3(-145f, World.BASE_Y, 886f), Vector3.back);
            Run("wait 1.2");
            Assert.Equal("1", Saved("hasOrb"));
            Assert.False(Logged("CAUGHT!"));
            // From z 903, driving towards the player at 899, it catches them between 0.7 s and 1
            // s.
            SendBot(new Vector3(-145f, World.BASE_Y, 903f), Vector3.back);
            Run("tp -145 223.6 899", "wait 0.7");
            Assert.Equal("1", Saved("hasOrb"));
            Run("wait 0.3");
            Assert.True(Logged("CAUGHT!"));
            Assert.Null(Saved("hasOrb"));
        }

        [Fact]
        public void EscapeIsAbove238OrOutOfTheBaseAndSteppingOutOfTheLiftBringsThePatrolBack()
        {
            Random.InitState(8);
            string[] carrying = With("sawDoor=1", "doorOpen=1", "caseOpen=1", "hasOrb=1");
            Start(carrying);
            // Feet at 235.5 are not an escape; at 237.5 they are, the bots are removed and the
            // intercom goes.
            Run("wait 0.1", "tp -145 235.5 870", "wait 0.1");
            Assert.Null(Saved("escaped"));
            Run("tp -145 237.5 870", "wait 0.1");
            Assert.Equal("1", Saved("escaped"));
            Assert.Empty(Named("SecurityBot"));
            Assert.False(OnScreen("INTERCOM:"));

            Start(carrying);
            // Out at -40 0 745 also counts as an escape.
            Run("wait 0.1", "tp -40 0 745", "wait 0.1");
            Assert.Equal("1", Saved("escaped"));

            Start(carrying);
            // Near the lift spot at z 866 there is no rush; on it at 856.67 six bots come, and
            // they stay while the player steps off for 4 s.
            Run("wait 0.1", "tp -92.61 169.86 866", "wait 0.1");
            Assert.False(Logged("THE BOTS ARE COMING!"));
            Run("tp -92.61 169.86 856.67", "wait 0.1");
            Assert.Equal(6, Named("SecurityBot").Length);
            Run("tp -92.61 169.86 866", "wait 4");
            Assert.Equal(6, Named("SecurityBot").Length);
            // 12.6 m along x from the lift spot the six give way to one patrol bot 6 to 12 m away;
            // at -145 223.6 870 the bots are gone, yet no escape is saved.
            Run("tp -80 169.86 856.67", "wait 0.1");
            Transform patrol = Named("SecurityBot").Single();
            Assert.InRange(Flat(patrol.position, Me), 6f, 12f);
            Run("tp -145 223.6 870", "wait 0.1");
            Assert.Empty(Named("SecurityBot"));
            Assert.Null(Saved("escaped"));
        }

        [Fact]
        public void TrunkOpensOnlyAfterTheEscapeNearACarAndClosesOnlyAfterTheGlitch()
        {
            Random.InitState(16);
            // Without the orb, J at the car shows no trunk prompt and logs no trunk line.
            Start(With("sawDoor=1", "doorOpen=1"));
            Run("wait 1.2", "tp -40 0 741", "look -40 1 745", "wait 0.6", "press J", "wait 0.1");
            Assert.False(OnScreen("J   open the TRUNK"));
            Assert.False(Logged("trunk"));

            Start(With("sawDoor=1", "doorOpen=1", "caseOpen=1", "hasOrb=1", "escaped=1"));
            // From z 738 there is no trunk prompt, and the carried orb is within 1.2 m of the worn
            // hat.
            Run("wait 1.2", "tp -40 0 738", "look -40 1 745", "wait 0.6");
            Assert.False(OnScreen("J   open the TRUNK"));
            Assert.True(Vector3.Distance(Named("TheOrb").Single().position, Q<Transform>("wornHat").position) < 1.2f);
            // From z 740 the trunk opens; a J 3 s later, while the car still glitches, neither
            // closes it nor starts the voice.
            Run("tp -40 0 740", "wait 0.6", "press J", "wait 3", "press J", "wait 0.1");
            Assert.False(OnScreen("close the TRUNK"));
            Assert.False(Logged("And then a VOICE"));
            // At 6.6 s after opening the close prompt shows, but orbDone waits for the voice.
            Run("wait 3.5");
            Assert.True(OnScreen("J   close the TRUNK"));
            Assert.Null(Saved("orbDone"));
        }
    }
}
