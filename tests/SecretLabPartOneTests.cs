// The Secret Lab, part one (S1-S10, S16, S17): each job played in the host as a player plays it
// (keys, tp, look), then the rules and branches the jobs rest on.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Game;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part one's tests on top of Play: each starts a host from a save whose lines turn on chosen
    /// flags, drives it with host commands, then checks the log, the screen lines, the save file
    /// and the quest's private fields read through Q. Several tests call Start more than once. Each
    /// call opens a new host on the same folder, so a later host reads the save an earlier one
    /// wrote, while Lines keeps the output of every host, so Count and Logged see them all.
    /// </summary>
    public class SecretLabPartOneTests : Play
    {
        /// <summary>
        /// ON_CRATES is where the feet go on the crate stack and TOP_CRATE the point looked at from
        /// there. TOP_CRATE sits 0.01 above the top of CrateStack/Crate_3, which the crate list
        /// gives as -104 182 800, and it is exactly where the found box lands.
        /// </summary>
        private static readonly Vector3 ON_CRATES = new Vector3(-104f, 182f, 799.4f), TOP_CRATE = new Vector3(-104f, 182.01f, 800f);
        /// <summary>
        /// AtPanel stands here, and the ride up must end with the player 0.15 plus World.HIP above
        /// this spot.
        /// </summary>
        private static readonly Vector3 CABIN = World.ELEVATOR_AT;

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark whatever the machine's culture, so the
        /// text reads as a tp or look argument; TOP_CRATE becomes "-104 182.01 800".
        /// </summary>
        private static string P(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", v.x, v.y, v.z); }
        /// <summary>
        /// Offsets from World.LAB, the point where the underground lab is built (S3 checks
        /// SecretLab_Underground there).
        /// </summary>
        private static Vector3 Lab(float x, float y, float z) { return World.LAB + new Vector3(x, y, z); }

        // Walk there (feet), look at a point, and let a few frames pass.
        private void Go(Vector3 feet, Vector3 look) { Run("tp " + P(feet), "look " + P(look), "wait 0.1"); }
        /// <summary>
        /// The panel's position comes from the quest's panelRoot field, so the quest must have
        /// built the panel; callers let at least 0.1 s pass after Start first.
        /// </summary>
        private void AtPanel() { Go(CABIN, Q<Transform>("panelRoot").position); }
        /// <summary>
        /// Feet in front of the welding table, aimed 1.1 m up at z 12; S9 aims 1.25 m up instead to
        /// pick the finished hat.
        /// </summary>
        private void AtTable() { Go(Lab(-3.5f, 0f, 10.6f), Lab(-3.5f, 1.1f, 12f)); }

        /// <summary>
        /// Uses activeInHierarchy, so an item whose parent is hidden counts as hidden. The field
        /// must hold a transform; for secBox, which is null until the box is placed, the tests call
        /// Q directly.
        /// </summary>
        private bool Shown(string field) { return Q<Transform>(field).gameObject.activeInHierarchy; }
        /// <summary>
        /// Gives an empty text while no map file exists, so Contains and Split end in a failed
        /// assertion rather than an exception.
        /// </summary>
        private string Map { get { return File.Exists(MapFile) ? File.ReadAllText(MapFile) : ""; } }
        /// <summary>
        /// Compares straight-line distance against a default 2 cm and puts both vectors in the
        /// failure message.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got, float tol = 0.02f) { Assert.True(Vector3.Distance(want, got) < tol, "want " + want + " got " + got); }

        /// <summary>
        /// A Unity cube primitive is one unit wide and has a box collider, so after scaling its top
        /// is at at.y + size / 2; the S5 lid at y 180.25 with size 5.5 has its top at 183.
        /// </summary>
        private static void Box(string name, Transform parent, Vector3 at, float size)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            // The world position is set right after parenting, so at is a world point whatever the
            // parent; a null parent leaves the cube at the scene root.
            g.transform.SetParent(parent, false);
            g.transform.position = at;
            g.transform.localScale = Vector3.one * size;
        }

        // ---- the jobs, one test each ----

        [Fact]
        public void S1_LoadsAndRunsOnTheHiddenPersistentRunner()
        {
            Start();
            // The loaded line is there straight after Start, before any frame has run.
            Assert.Contains("[Info   :Secret Lab] Secret Lab quest loaded! (J = do things)", Lines);
            // Quest casts to Component, so the quest lives on the runner object checked here;
            // HideAndDontSave and the DontDestroyOnLoad scene keep it out of the hierarchy and
            // across scene loads.
            GameObject runner = ((Component)Quest).gameObject;
            Assert.Equal("SecretLab_Runner", runner.name);
            Assert.Equal(HideFlags.HideAndDontSave, runner.hideFlags);
            Assert.Equal("DontDestroyOnLoad", runner.scene.name);
            // The lab is only built during a frame, so the build line needs this one Frame.
            Host.Frame();
            Assert.True(Logged("Secret Lab: built the secret lab at (-155.80, 110.00, 903.40)"));
        }

        [Fact]
        public void S2_EachFlagIsSavedAsItIsSetAndReadBackAtTheNextStart()
        {
            // The first line has no "=" and the second an empty key; the others set the box spot,
            // a made and worn hat and a 0.08 hat lift.
            Start("no equals sign", "=1", "boxAt=-100 177.5 796", "hatMade=1", "hatOn=1", "hatLift=0.08");
            Run("wait 0.2");
            AtPanel();
            // J at the panel flips it and saves panelFlipped at once, with no frame waited.
            Run("press J");
            Assert.Equal("1", Saved("panelFlipped"));
            string[] file = File.ReadAllLines(SaveFile);
            // The rewritten file holds just the five keyed lines, compared in ordinal order so
            // their order in the file does not matter; the two malformed lines are gone and the
            // kept values are unchanged.
            Assert.Equal(new[] { "boxAt=-100 177.5 796", "hatLift=0.08", "hatMade=1", "hatOn=1", "panelFlipped=1" }, file.OrderBy(l => l, System.StringComparer.Ordinal));

            // No lines given, so this second host reads the file the first one wrote.
            Start();
            Run("wait 0.2");
            AtPanel();
            // panelFlipped came back, so the panel prompt is already at its no-button stage.
            Assert.True(OnScreen("J   the panel has NO BUTTON..."));
            Near(new Vector3(-100f, 177.5f, 796f), Q<Transform>("secBox").position);
            Transform head = Host.Player.transform.Find("Head"), hat = Q<Transform>("wornHat");
            // The hat scale is the head size over 0.62; the drawn head gives 0.6 / 0.62 ≈ 0.968,
            // and S10's 1 m head gives 1 / 0.62.
            float size = 0.6f / 0.62f;
            // The hat sits half the head size above the head's centre, less 0.06 times its scale,
            // plus the saved lift: 0.3 - 0.06 × 0.968 + 0.08 ≈ 0.322 m.
            Assert.Equal(head.position.y + 0.3f - 0.06f * size + 0.08f, hat.position.y, 3);
        }

        [Fact]
        public void S3_TheLabAndItemsAreBuiltOnTheFirstFrameAndPutOnTheRealFloorWhenNear()
        {
            Start();
            // At -60 0 745 one short wait is enough for the build, but the items still stand at
            // their built heights (the orb case at y 224.2).
            Run("tp -60 0 745", "wait 0.02");
            Near(World.LAB, GameObject.Find("SecretLab_Underground").transform.position);
            Transform welderSpot = Q<Transform>("welderItem").parent, orbCase = Q<Transform>("orbCase");
            Near(World.WELDER_AT, welderSpot.position);
            Near(new Vector3(-141.4f, 224.2f, 901.4f), orbCase.position);
            // Items to be found show; the arm in the box, the finished hat and the parts on the
            // table stay hidden, and no button box exists until the crate search places one.
            Assert.True(Shown("spaceLid") && Shown("welderItem") && Shown("orbDome") && Shown("hatOnStand"));
            Assert.False(Shown("armItem") || Shown("finishedHat") || Shown("tableParts"));
            Assert.Null(Q<Transform>("secBox"));

            // From the start spot, after 1.6 s, the space box and orb case have moved down to
            // World.BASE_Y and the welder spot to World.WELDER_Y, with x and z unchanged.
            Run("tp " + P(World.START), "wait 1.6");
            Near(new Vector3(World.SPACEBOX_AT.x, World.BASE_Y, World.SPACEBOX_AT.z), Q<Transform>("spaceBox").position);
            Near(new Vector3(World.WELDER_AT.x, World.WELDER_Y, World.WELDER_AT.z), welderSpot.position);
            Near(new Vector3(-141.4f, World.BASE_Y, 901.4f), orbCase.position);
        }

        [Fact]
        public void S4_FlipPanelOnTheCabinFlipsWantsAButtonTakesItAndStartsTheRideDown()
        {
            Start();
            Run("wait 0.2");
            // The panel is a child of the cabin's liftItself, so it moves with the elevator.
            Assert.True(Q<Transform>("panelRoot").IsChildOf(Host.World.Elevator.liftItself));
            AtPanel();
            Assert.True(OnScreen("J   help the panel FLIP"));
            // Half a second lets the flip finish; the plate then stands turned 180 degrees about
            // its local y axis.
            Run("press J", "wait 0.5");
            Assert.True(Logged("You helped it flip! But... there's NO BUTTON in the slot!"));
            Assert.Equal(180f, Q<Transform>("panelPlate").localEulerAngles.y, 1);
            // Without the button a second J only gives the hint to look in the box.
            Run("press J");
            Assert.True(Logged("It needs a button. Maybe it's in the SCRAPPED IDEAS box"));
            Go(ON_CRATES, TOP_CRATE);
            // One second on the crates lets the search place the box; the first J opens it and, a
            // frame later, the second takes the button.
            Run("wait 1", "press J", "wait 0.1", "press J");
            AtPanel();
            Assert.True(OnScreen("J   put the BUTTON in the slot"));
            Run("press J");
            Assert.True(Logged("CLICK! The button fits. Press it!"));
            Assert.True(Shown("panelButton"));
            // The button must be in before the next J presses it; ride is then 1 while the ride
            // down runs, and S6 sees it back at 0 after arrival.
            Run("wait 0.1", "press J");
            Assert.True(Logged("...nothing is happening?"));
            Assert.Equal(1, Q<int>("ride"));
        }

        [Fact]
        public void S5_ButtonBoxGoesOnTheTallestCrateIsSavedOpensAndGivesTheButton()
        {
            // Only the flip is saved, so no box spot is stored and the search runs when the player
            // comes near.
            Start("panelFlipped=1");
            Run("wait 0.1");
            Go(ON_CRATES, TOP_CRATE);
            Run("wait 1");
            // Crate_3 wins because its top at y 182 is above Crate_1 and Crate_4 at 179 (S17's
            // crate list).
            Assert.True(Logged("put the scrapped ideas box on CrateStack/Crate_3"));
            Near(TOP_CRATE, Q<Transform>("secBox").position);
            // The spot is saved as "x y z", the form S2 reads back, with the 0.01 lift included.
            Assert.Equal("-104 182.01 800", Saved("boxAt"));
            Assert.True(OnScreen("J   open the SCRAPPED IDEAS box"));
            Run("press J", "wait 0.1");
            Assert.True(Logged("Scrapped ideas... and a BUTTON!"));
            Assert.True(OnScreen("J   take the BUTTON"));
            Assert.False(Shown("secLid"));
            // Taking the button saves hasButton and hides the button item.
            Run("press J", "wait 0.1");
            Assert.True(Logged("You got the BUTTON! Wobble back to the elevator!"));
            Assert.Equal("1", Saved("hasButton"));
            Assert.False(Shown("buttonItem"));
        }

        [Fact]
        public void S6_RideDownDropsIntoTheLabAndRideUpStandsOnTheCabinFloor()
        {
            // Flags up to the button being in, so one J at the panel starts the ride; the times
            // below add up from that press.
            Start("panelFlipped=1", "hasButton=1", "buttonIn=1");
            Run("wait 0.2");
            AtPanel();
            // The drop starts within 2.7 s, after the "nothing is happening" pause.
            Run("press J", "wait 2.7");
            Assert.True(Logged("WHOA!!! IT'S DROPPING!"));
            Run("wait 1.7");
            // At 4.4 s the screen shows the fall and a depth of -85 m.
            Assert.True(OnScreen("WHOOOOOSH!!!") && OnScreen("-85 m"));
            Run("wait 1.9");
            // By 6.3 s the player stands within 20 cm of the lab's arrival spot and visitedLab is
            // saved.
            Near(Lab(0f, 1f, -7.2f), Me, 0.2f);
            Assert.Equal("1", Saved("visitedLab"));
            Run("wait 1.2");
            // The lab is announced once by 7.5 s; the rule test below shows seenLab stops it.
            Assert.Equal(1, Count("A SECRET LAB... under the island!"));
            Assert.True(OnScreen("Look around the secret lab... the GADGET HATS room!"));

            // Aimed 1.3 m up just past the arrival spot, where the prompt to go up shows.
            Go(Lab(0f, 0f, -7.2f), Lab(1.5f, 1.3f, -7.6f));
            Assert.True(OnScreen("J   go back UP"));
            Run("press J", "wait 1");
            Assert.True(OnScreen("Going UP..."));
            Run("wait 1.3");
            // 2.3 s after J the player stands on the cabin floor: 0.15 above the cabin spot plus
            // the hip height.
            Near(CABIN + Vector3.up * (0.15f + World.HIP), Me);
            Run("wait 1");
            Assert.Equal(0, Q<int>("ride"));
            // A second later ride is back to 0 and the player is still on the floor.
            Near(CABIN + Vector3.up * (0.15f + World.HIP), Me);
        }

        [Fact]
        public void S7_NoteAndWhiteboardOpenWithJAndCloseWithJOrEsc()
        {
            // visitedLab alone is enough for the note and the whiteboard.
            Start("visitedLab=1");
            Run("wait 0.1");
            Go(Lab(0.4f, 0f, -1.4f), Lab(0.4f, 0.8f, -0.1f));
            Assert.True(OnScreen("J   read the NOTE"));
            Run("press J", "wait 0.1");
            // While a page is open the aim prompt is hidden, and opening it already saves
            // readNote.
            Assert.True(OnScreen("A NOTE") && OnScreen("(J to close)") && OnScreen("Gordon spilt water"));
            Assert.False(OnScreen("J   "));
            Assert.Equal("1", Saved("readNote"));
            // J closes it and the aim prompt comes back.
            Run("press J", "wait 0.1");
            Assert.False(OnScreen("A NOTE"));
            Assert.True(OnScreen("J   read the NOTE"));

            Go(Lab(0f, 0f, 14.6f), Lab(0f, 1.9f, 16.7f));
            Run("press J", "wait 0.1");
            Assert.True(OnScreen("HAT PARTS") && OnScreen("Now you know what to get!"));
            Assert.False(OnScreen("J   "));
            Assert.Equal("1", Saved("readBoard"));
            // ESC closes the whiteboard as J does.
            Run("press ESC", "wait 0.1");
            Assert.False(OnScreen("(J to close)"));
            Assert.True(OnScreen("J   read the WHITEBOARD"));
        }

        [Fact]
        public void S8_WrongTubeShowsItsMixRightTubeArmAndWelderAreTaken()
        {
            // readBoard is needed: the rule test below shows the parts are ignored before the
            // whiteboard is read.
            Start("visitedLab=1", "readBoard=1");
            Run("wait 0.1");
            // Each tube is approached from 2 m along +z, facing it; half a second lets its label
            // show.
            Go(World.WRONG_TUBE_AT + Vector3.forward * 2f, World.WRONG_TUBE_AT);
            Run("wait 0.5");
            Assert.True(OnScreen("This tube is GREEN + GOLD + CARROT. The hat needs PURPLE + DIAMOND + TOMATO!"));
            // J on the wrong tube only shows its mix; nothing is saved.
            Run("press J", "wait 0.1");
            Assert.Null(Saved("hasTube"));
            Go(World.RIGHT_TUBE_AT + Vector3.forward * 2f, World.RIGHT_TUBE_AT);
            Run("wait 0.5");
            Assert.True(OnScreen("J   take the PURPLE + DIAMOND + TOMATO tube!"));
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("hasTube"));
            // Taking the right tube hides the world's tube object itself.
            Assert.False(Host.World.RightTube.gameObject.activeSelf);

            Vector3 box = new Vector3(World.SPACEBOX_AT.x, World.BASE_Y, World.SPACEBOX_AT.z);
            Go(box + Vector3.forward * 1.5f, box + Vector3.up * 0.5f);
            Assert.True(OnScreen("J   open the box: SCRAPPED IDEAS FOR WOBBLY SPACE"));
            // The first J opens the box and shows the arm, the second takes it.
            Run("press J", "wait 0.1");
            Assert.True(Shown("armItem"));
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("hasArm"));

            Vector3 welder = new Vector3(World.WELDER_AT.x, World.WELDER_Y, World.WELDER_AT.z);
            Go(welder + Vector3.forward * 1.6f, welder + Vector3.up * 0.4f);
            Assert.True(OnScreen("J   take the WELDER"));
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("hasWelder"));
            Assert.False(Shown("welderItem"));
            // With all three parts held the objective moves on to the table.
            Assert.True(OnScreen("Take the parts to the WELDING TABLE in the secret lab!"));
        }

        [Fact]
        public void S9_WeldingPutsThePartsOnWeldsForSixAndAHalfSecondsAndTheHatGoesOn()
        {
            Start("visitedLab=1", "readBoard=1", "hasTube=1", "hasArm=1", "hasWelder=1");
            Run("wait 0.1");
            AtTable();
            Assert.True(OnScreen("J   put the PARTS on the table"));
            // Putting the parts down swaps the stand's hat for the parts on the table.
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("onTable"));
            Assert.True(Shown("tableParts"));
            Assert.False(Shown("hatOnStand"));
            Assert.True(OnScreen("J   WELD!"));
            Run("press J");
            Assert.True(Logged("WELDING..."));
            // Light 3 of the quest's lab light list changes colour while welding; over 100 frames
            // it must take the exact orange (1, 0.6, 0.2) at least once.
            var lamp = Q<List<Light>>("labLights")[3];
            var colours = new HashSet<Color>();
            for (int i = 0; i < 100; i++) { Host.Frame(); colours.Add(lamp.color); }
            Assert.Contains(new Color(1f, 0.6f, 0.2f), colours);
            // The weld arm is down at local y 2.3 during the weld and back at 4.4 once the hat is
            // made.
            Assert.Equal(2.3f, Q<Transform>("weldArm").localPosition.y, 2);
            // The 4.4 s wait after the frames still falls short of the weld's end, and the next
            // 0.14 s passes it; the rule test below brackets the end between 6.38 s and 6.52 s
            // after the press.
            Run("wait 4.4");
            Assert.Null(Saved("hatMade"));
            Run("wait 0.14");
            Assert.Equal("1", Saved("hatMade"));
            Assert.True(Logged("DING! A brand new GADGET HAT!"));
            Assert.True(Shown("finishedHat"));
            Assert.False(Shown("tableParts"));
            Assert.Equal(4.4f, Q<Transform>("weldArm").localPosition.y, 2);

            // Aiming 1.25 m up over the table picks the finished hat.
            Go(Lab(-3.5f, 0f, 10.6f), Lab(-3.5f, 1.25f, 12f));
            Assert.True(OnScreen("J   put on the GADGET HAT!"));
            Run("press J", "wait 0.1");
            // Putting it on saves hatOn, hides the table hat and shows the worn one.
            Assert.Equal("1", Saved("hatOn"));
            Assert.True(Logged("YOU MADE A GADGET HAT!"));
            Assert.False(Shown("finishedHat"));
            Assert.True(Shown("wornHat"));
        }

        [Fact]
        public void S10_WornHatSitsOnTheDrawnHeadTurnsWithTheCameraAndMovesWithTheBrackets()
        {
            Start("hatMade=1", "hatOn=1");
            Run("wait 0.1");
            Transform head = Host.Player.transform.Find("Head"), hat = Q<Transform>("wornHat");
            float size = 0.6f / 0.62f;
            // At the drawn 0.6 head the hat scale is 0.6 / 0.62 ≈ 0.968; no lift is saved, so it
            // sits at the plain height.
            Assert.Equal(size, hat.localScale.x, 3);
            Near(head.position + Vector3.up * (0.3f - 0.06f * size), hat.position, 0.005f);
            // Looking 10 m along +x turns the hat to face +x: it follows the camera's heading.
            Run("look " + P(Me + new Vector3(10f, 0f, 0f)), "wait 0.1");
            Near(Vector3.right, hat.forward, 0.01f);
            float y = hat.position.y;
            // ] raises the hat 0.04 and saves the lift at once; two [ presses step it down 0.04
            // each, to -0.04.
            Run("press ]", "wait 0.1");
            Assert.Equal(y + 0.04f, hat.position.y, 3);
            Assert.Equal("0.04", Saved("hatLift"));
            Run("press [", "wait 0.1", "press [", "wait 0.1");
            Assert.Equal(y - 0.04f, hat.position.y, 3);
            Assert.Equal("-0.04", Saved("hatLift"));
            // After a second the map file has the head line exactly once, so Split gives two
            // parts, plus a line naming the head renderer's bounds.
            Run("wait 1");
            Assert.Equal(2, Map.Split("HEAD (for the hat): head at ").Length);
            Assert.Contains("Player/Head MeshRenderer bounds", Map);
        }

        [Fact]
        public void S16_ScreenFollowsTheStagePromptsTheAimedThingAndMessagesFade()
        {
            Start();
            Run("wait 0.1");
            AtPanel();
            // With no flag set there is no objective list, so the aim prompt is the only line.
            Assert.Equal(new[] { "J   help the panel FLIP" }, Host.Screen);
            Run("press J", "wait 0.1");
            // After the flip the screen is the title, two objective lines, the prompt and the
            // message, in that order.
            Assert.Equal(new[] { "SECRET LAB", "The panel has no button! Somebody hid the scrapped ideas...", "...up on the CRATE STACKS by the TUBE JOB!",
                "J   the panel has NO BUTTON...", "You helped it flip! But... there's NO BUTTON in the slot!" }, Host.Screen);
            // Within five seconds the message has faded and the prompt stays.
            Run("wait 5");
            Assert.False(OnScreen("You helped it flip!"));
            Assert.True(OnScreen("J   the panel has NO BUTTON..."));
        }

        [Fact]
        public void S17_F12WritesAPhotoWithThePositionAndTheCrateSearchWritesItsList()
        {
            Start();
            // The photo line takes any clock time matching hh:mm:ss, and the player's position at
            // that moment, -145 224.5 870.
            Run("wait 0.1", "press F12");
            Assert.Matches(@"PHOTO \d\d:\d\d:\d\d \| pos -145 224\.5 870", Map);
            Go(ON_CRATES, TOP_CRATE);
            Run("wait 1");
            // The crate list has a heading, then each crate with its path, its top and, as for
            // Crate_1, its size.
            Assert.Contains("CRATES near the tube job (", Map);
            foreach (string c in new[] { "CrateStack/Crate_1 top -104 179 800 size 1.5 1.5 1.5", "CrateStack/Crate_3 top -104 182 800", "CrateStack/Crate_4 top -102 179 800" })
                Assert.Contains(c, Map);
        }

        // ---- the rules and branches the jobs rest on ----

        [Fact]
        public void S2_BadSavedValuesAreIgnoredAndOnlyOneCountsAsSet()
        {
            // boxAt has only two numbers, hasTube is 0 and the note line's value holds a second
            // "=".
            Start("boxAt=1 2", "note=a=b", "hasTube=0", "hasArm=1", "hasWelder=1", "readBoard=1");
            Run("wait 0.1");
            // hasTube=0 counts as not held: the checklist shows the tube unticked.
            Assert.True(OnScreen("[  ] a tube: PURPLE + DIAMOND + TOMATO"));
            Go(ON_CRATES, TOP_CRATE);
            Run("wait 1");
            // The bad boxAt is ignored, so the search places the box afresh and overwrites the
            // saved spot.
            Near(TOP_CRATE, Q<Transform>("secBox").position);
            Assert.Equal("-104 182.01 800", Saved("boxAt"));
            // An unknown key's line, second "=" included, is written back unchanged.
            Assert.Contains("note=a=b", File.ReadAllLines(SaveFile));
        }

        [Fact]
        public void S3_SavedFlagsHideAndShowEachItemAtTheStart()
        {
            Start("panelFlipped=1", "buttonIn=1", "secOpen=1", "boxAt=-100 177.5 796", "spaceOpen=1", "hasWelder=1", "hatMade=1", "caseOpen=1");
            Run("wait 0.02");
            // secOpen, spaceOpen, hasWelder and caseOpen hide these four.
            Assert.False(Shown("secLid") || Shown("spaceLid") || Shown("welderItem") || Shown("orbDome"));
            // The button and arm show because their boxes are open but the items are not taken,
            // the finished hat because it is made but not on, and the panel button because
            // buttonIn is set.
            Assert.True(Shown("buttonItem") && Shown("armItem") && Shown("finishedHat") && Shown("panelButton"));
            Assert.Equal(180f, Q<Transform>("panelPlate").localEulerAngles.y, 1);
            // No worn hat is made without hatOn.
            Assert.Null(Q<Transform>("wornHat"));

            // Now the taken items hide, the panel button hides without buttonIn, and hatOn makes
            // the worn hat.
            Start("secOpen=1", "hasButton=1", "boxAt=-100 177.5 796", "spaceOpen=1", "hasArm=1", "hatMade=1", "hatOn=1");
            Run("wait 0.02");
            Assert.False(Shown("buttonItem") || Shown("armItem") || Shown("finishedHat") || Shown("panelButton"));
            Assert.True(Shown("wornHat"));
            // The worn hat has no collider anywhere under it, inactive children included.
            Assert.Empty(Q<Transform>("wornHat").GetComponentsInChildren<Collider>(true));
        }

        [Fact]
        public void S4_PanelStrugglesThenMovesOneStageAPressOnlyInReachAndSkipsTheHintWithTheButton()
        {
            // Only hasButton: the panel is not flipped yet.
            Start("hasButton=1");
            Run("wait 0.1");
            Transform plate = Q<Transform>("panelPlate");
            // Left alone the plate struggles for 40 frames without flipping; localEulerAngles
            // reads 0 to 360, so every reading staying within 0 to 47 degrees means it only turns
            // that way and never past about 47.
            for (int i = 0; i < 40; i++) { Host.Frame(); Assert.InRange(plate.localEulerAngles.y, 0f, 47.01f); }
            // 1.5 m to the side of the cabin spot, still facing the panel, is out of reach: no
            // prompt, and J does nothing.
            Go(CABIN + Vector3.left * 1.5f, Q<Transform>("panelRoot").position);
            Assert.False(OnScreen("J   "));
            Run("press J", "wait 0.1");
            Assert.Null(Saved("panelFlipped"));
            AtPanel();
            // One J in reach does only the flip; the button goes in with the next J.
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("panelFlipped"));
            Assert.Null(Saved("buttonIn"));
            Run("press J", "wait 0.1");
            Assert.Equal("1", Saved("buttonIn"));
            // Holding the button skips the hint, and with the button only inserted the ride has
            // not started.
            Assert.False(Logged("It needs a button"));
            Assert.Equal(0, Q<int>("ride"));
        }

        [Fact]
        public void S5_CrateSearchTakesTheTallestCrateNamedSoNearTheTubeJob()
        {
            Start("panelFlipped=1");
            // The cubes are made before any wait, so they exist when the search runs: a lid under
            // a parent named "Wooden crates" and three loose cubes.
            GameObject stack = new GameObject("Wooden crates");
            // The lid's top is 180.25 + 5.5 / 2 = 183, above Crate_3's 182, so it wins.
            Box("Lid", stack.transform, new Vector3(-100f, 180.25f, 790f), 5.5f);
            Box("Crate_far", null, new Vector3(-75f, 180f, 794f), 8f);
            Box("Crate_high", null, new Vector3(-108f, 181f, 785f), 8f);
            Box("Crate_low", null, new Vector3(-108f, 162f, 785f), 1f);
            Run("wait 0.1");
            Go(ON_CRATES, TOP_CRATE);
            Run("wait 1");
            Assert.True(Logged("put the scrapped ideas box on Wooden crates/Lid"));
            // The box lands 0.01 above the lid's top.
            Near(new Vector3(-100f, 183.01f, 790f), Q<Transform>("secBox").position);
            Assert.Contains("Wooden crates/Lid top -100 183 790", Map);
            // None of the three loose cubes appears in the crate list at all.
            Assert.DoesNotContain("Crate_far", Map);
            Assert.DoesNotContain("Crate_high", Map);
            Assert.DoesNotContain("Crate_low", Map);
        }

        [Fact]
        public void S5_WithoutCratesJPlacesTheBoxInFrontOnlyAfterTheFlip()
        {
            Start();
            // Hiding the parent of the first crate hides the whole crate stack, so the search
            // finds nothing.
            Host.World.Crates[0].parent.gameObject.SetActive(false);
            Vector3 job = new Vector3(World.TUBEJOB_AT.x, World.TUBE_Y, World.TUBEJOB_AT.z);
            // Standing on the tube job, looking 6 m ahead and 0.9 m up.
            Go(job, job + new Vector3(0f, 0.9f, 6f));
            Run("wait 1");
            Assert.True(Logged("no crate stacks found near the tube job (J places the box instead)"));
            // Before the flip J does nothing here and no search hint shows.
            Run("press J", "wait 0.1");
            Assert.Null(Q<Transform>("secBox"));
            Assert.False(OnScreen("Press J to search there!"));
            AtPanel();
            // Flip the panel, then come back to the job.
            Run("press J");
            Go(job, job + new Vector3(0f, 0.9f, 6f));
            Assert.True(OnScreen("On the crate stacks by the tube job? Press J to search there!"));
            Run("press J", "wait 0.1");
            Assert.True(Logged("You searched around... a box: SCRAPPED IDEAS!"));
            // J places the box 1.3 m ahead of the feet along +z, at the feet's height, facing +z,
            // and saves its spot.
            Near(job + new Vector3(0f, 0f, 1.3f), Q<Transform>("secBox").position);
            Near(Vector3.forward, Q<Transform>("secBox").forward);
            Assert.NotNull(Saved("boxAt"));
            // Aimed at the placed box, J opens it and a second J takes the button.
            Run("look " + P(job + new Vector3(0f, 0.5f, 1.3f)), "press J", "wait 0.1", "press J", "wait 0.1");
            Assert.Equal("1", Saved("hasButton"));
        }

        [Fact]
        public void S6_DuringTheRideNothingIsAimedJIsIgnoredTheDropSlowsAndTheLabIsAnnouncedOnce()
        {
            // seenLab is set, so no lab announcement is expected.
            Start("panelFlipped=1", "hasButton=1", "buttonIn=1", "seenLab=1");
            Run("wait 0.1");
            AtPanel();
            Run("press J", "wait 1");
            // During the ride nothing is aimed, so no prompt shows.
            Assert.False(OnScreen("J   "));
            // This J is ignored: the "nothing is happening" line stays at one. At 6.24 s after the
            // first press the fall is slowing at -113 m and the ride is still on.
            Run("press J", "wait 5.24");
            Assert.Equal(1, Count("...nothing is happening?"));
            Assert.True(OnScreen("...slowing down...") && OnScreen("-113 m"));
            Assert.Equal(1, Q<int>("ride"));
            // Already within 20 cm of the arrival spot while the ride runs.
            Near(Lab(0f, 1f, -7.2f), Me, 0.2f);
            Run("wait 1.2");
            // By 7.44 s the ride has ended.
            Assert.Equal(0, Q<int>("ride"));
            Assert.False(Logged("A SECRET LAB"));
        }

        [Fact]
        public void S8_PartsWaitForTheWhiteboardAndTheRightTubeMustBeWithinThreeMetres()
        {
            // visitedLab without readBoard.
            Start("visitedLab=1");
            Run("wait 0.1");
            Go(World.RIGHT_TUBE_AT + Vector3.forward * 2f, World.RIGHT_TUBE_AT);
            // Before the whiteboard is read the right tube shows no mix and J takes nothing.
            Run("wait 0.5", "press J", "wait 0.1");
            Assert.False(OnScreen("PURPLE + DIAMOND + TOMATO"));
            Assert.Null(Saved("hasTube"));
            Vector3 box = new Vector3(World.SPACEBOX_AT.x, World.BASE_Y, World.SPACEBOX_AT.z);
            Go(box + Vector3.forward * 1.5f, box + Vector3.up * 0.5f);
            // The box and the welder show no prompt yet either.
            Assert.False(OnScreen("J   "));
            Vector3 welder = new Vector3(World.WELDER_AT.x, World.WELDER_Y, World.WELDER_AT.z);
            Go(welder + Vector3.forward * 1.6f, welder + Vector3.up * 0.4f);
            Assert.False(OnScreen("J   "));

            Go(Lab(0f, 0f, 14.6f), Lab(0f, 1.9f, 16.7f));
            // The first J opens the whiteboard, saving readBoard, and the second closes it.
            Run("press J", "wait 0.1", "press J");
            // From 3.2 m the tube is out of reach; from 2 m it is taken.
            Go(World.RIGHT_TUBE_AT + Vector3.forward * 3.2f, World.RIGHT_TUBE_AT);
            Run("wait 0.5", "press J", "wait 0.1");
            Assert.Null(Saved("hasTube"));
            Go(World.RIGHT_TUBE_AT + Vector3.forward * 2f, World.RIGHT_TUBE_AT);
            Run("wait 0.5", "press J", "wait 0.1");
            Assert.Equal("1", Saved("hasTube"));
            // Once the right tube is held the wrong tube no longer shows its mix.
            Go(World.WRONG_TUBE_AT + Vector3.forward * 2f, World.WRONG_TUBE_AT);
            Run("wait 0.5");
            Assert.False(OnScreen("This tube is"));
        }

        [Fact]
        public void S9_TheTableListsWhatIsMissingAndIgnoresJWhileWelding()
        {
            Start("visitedLab=1", "readBoard=1", "hasArm=1");
            Run("wait 0.1");
            AtTable();
            Run("press J", "wait 0.1");
            // The missing parts are named in order, tube before welder, and nothing goes on the
            // table.
            Assert.True(OnScreen("You need: the PURPLE + DIAMOND + TOMATO tube, the WELDER"));
            Assert.Null(Saved("onTable"));
            Assert.False(Shown("tableParts"));

            // onTable is set, so the first J starts the weld.
            Start("visitedLab=1", "readBoard=1", "hasTube=1", "hasArm=1", "hasWelder=1", "onTable=1");
            Run("wait 0.1");
            AtTable();
            // Three seconds into the weld there is no prompt.
            Run("press J", "wait 3");
            Assert.False(OnScreen("J   "));
            // The second J is ignored: one WELDING line across both hosts. At 3 + 3.38 = 6.38 s
            // after the first press the hat is not made; at 6.52 s it is.
            Run("press J", "wait 3.38");
            Assert.Equal(1, Count("WELDING..."));
            Assert.Null(Saved("hatMade"));
            Run("wait 0.14");
            Assert.Equal("1", Saved("hatMade"));
        }

        [Fact]
        public void S10_HatSizeFollowsTheDrawnHeadWithinItsLimits()
        {
            Start("hatMade=1", "hatOn=1");
            Transform head = Host.Player.transform.Find("Head");
            Run("wait 0.1");
            // The head's scale is changed directly, and a short wait lets the hat follow.
            Transform hat = Q<Transform>("wornHat");
            head.localScale = Vector3.one * 1f;
            Run("wait 0.02");
            // A 1 m head gives scale 1 / 0.62 ≈ 1.613 and a height of 0.5 - 0.06 / 0.62 above the
            // head's centre.
            Assert.Equal(1f / 0.62f, hat.localScale.x, 3);
            Assert.Equal(head.position.y + 0.5f - 0.06f / 0.62f, hat.position.y, 3);
            head.localScale = Vector3.one * 3f;
            Run("wait 0.02");
            // A 3 m head would give 3 / 0.62 ≈ 4.84, cut to the 2.2 upper limit.
            Assert.Equal(2.2f, hat.localScale.x, 3);
            head.localScale = Vector3.one * 0.3f;
            Run("wait 0.02");
            // 0.3 / 0.62 ≈ 0.484 is raised to the 0.9 lower limit.
            Assert.Equal(0.9f, hat.localScale.x, 3);
            // With the head's renderer off the hat takes a 0.96 m head: scale 0.96 / 0.62 ≈ 1.548,
            // sitting 0.48 up less 0.06 times that scale.
            head.GetComponent<Renderer>().enabled = false;
            Run("wait 0.02");
            Assert.Equal(0.96f / 0.62f, hat.localScale.x, 3);
            Assert.Equal(head.position.y + 0.48f - 0.06f * 0.96f / 0.62f, hat.position.y, 3);
        }

        [Fact]
        public void S16_TheObjectiveListShowsTheFurthestStageReached()
        {
            // Each row holds a flag, the objective line it should bring, and, for the parts
            // stages, the number of ticked checklist lines.
            var stages = new[] {
                new[] { "sawDoor", "The door is glitching... you need a HAT." },
                new[] { "panelFlipped", "The panel has no button! Somebody hid the scrapped ideas..." },
                new[] { "hasButton", "Put the BUTTON in the elevator's panel!" },
                new[] { "buttonIn", "PRESS the button in the elevator!" },
                new[] { "visitedLab", "Look around the secret lab... the GADGET HATS room!" },
                new[] { "readBoard", "Find the HAT PARTS:", "0" },
                new[] { "hasTube", "Find the HAT PARTS:", "1" },
                new[] { "hasArm", "Find the HAT PARTS:", "2" },
                new[] { "hasWelder", "Take the parts to the WELDING TABLE in the secret lab!", "3" },
                new[] { "hatMade", "Put on the GADGET HAT! (welding table, J)" } };
            // With no flags the screen is empty.
            Start();
            Run("wait 0.02");
            Assert.Empty(Host.Screen);
            for (int n = 1; n <= stages.Length; n++)
            {
                // Row n saves its own flag and every earlier one set to 1, overwriting the last
                // save.
                Start(stages.Take(n).Select(s => s[0] + "=1").ToArray());
                Run("wait 0.02");
                string[] st = stages[n - 1];
                Assert.Equal(new[] { "SECRET LAB", st[1] }, Host.Screen.Take(2));
                // Lines under the title: 4 for the parts stages (the objective plus three
                // checklist lines), 2 for the first two stages, else 1. For n = 7 (hasTube) that
                // is "Find the HAT PARTS:" and three checklist lines, one ticked.
                Assert.Equal(st.Length > 2 ? 4 : (n <= 2 ? 2 : 1), Host.Screen.Count - 1);
                Assert.Equal(st.Length > 2 ? int.Parse(st[2]) : 0, Host.Screen.Count(t => t.StartsWith("[X] ")));
            }
        }
    }
}
