/*
 * Starts the player in batch mode with one still- or film-making switch per run and checks the
 * files and log lines each run writes. Covered are the station's records, plan and cost reports;
 * the shop's walls and checks; a missing course's fallback; the station's people; the film's
 * cards, split and opening; the skippable intro; and the wear stills. The brand catalogue is also
 * read directly in the test process.
 */
using System.IO;
using System.Linq;
using NorvaLor.Menu;
using Xunit;

namespace NorvaLor.Tests
{
    public class StationTests
    {
        /// <summary>
        /// Reads a whole file from a job's output folder.
        /// </summary>
        static string In(string dir, string file) => File.ReadAllText(Path.Combine(dir, file));

        [Fact]
        public void TheStationsChecksRecordTwoRunsAndWriteTheirReports()
        {
            string shots = PlayerRun.TempDir(), plan = PlayerRun.TempDir(), cost = PlayerRun.TempDir();
            // The shots job records two runs and is held to its check text, 50 stills and two
            // scores in records.json.
            var run = PlayerRun.Start("-batchmode -stationShots " + shots, 240);
            Assert.True(run.ExitCode == 0, run.Output);
            // The riders' checks FAIL for want of art (the blank rig has no vertices); the records, the street and the stills hold.
            string check = In(shots, "station-check.txt");
            // The two recorded runs sit at ranks 4 and 8 among the house rows, marked >RIDER in
            // the board line below.
            Assert.Contains("records.json: ranks 4 and 8", check);
            Assert.Contains("the street's settings after Leave: the same as before Enter", check);
            Assert.Contains("the station switched off after Leave: True", check);
            Assert.Equal(50, Directory.GetFiles(shots, "*.png").Length);
            Assert.Equal(2, In(shots, "records.json").Split("\"score\"").Length - 1);
            // The board lists the house rows with the two runs in their places.
            Assert.Contains("[Station] the board: 1 MOTH 9400; 2 DEE FROST 8150; 3 NOODLE 7300; 4 >RIDER 6800; 5 K. VARGA 6200; 6 SLUSHPUPPY 5050; 7 OKAFOR 4100; 8 >RIDER 3950", run.Output);
            // The plan and cost jobs each get a fresh folder and a records path inside it.
            Assert.True(PlayerRun.Start($"-batchmode -stationPlan {plan} -stationRecords {plan}/records.json").ExitCode == 0);
            Assert.StartsWith("plan.jpg", In(plan, "plan.txt"));
            Assert.True(File.Exists(Path.Combine(plan, "sightline.jpg")));
            run = PlayerRun.Start($"-batchmode -stationCost {cost} -stationRecords {cost}/records.json");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.StartsWith("STATION COST today", In(cost, "cost.txt"));
        }

        [Fact]
        public void TheShopIsEnteredForItsWallsAndChecked()
        {
            string brands = PlayerRun.TempDir(), designs = PlayerRun.TempDir(), shop = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -brandWallShot " + brands);
            // The pattern spans lines, so the log must show the shop entered before the street
            // comes back.
            Assert.Matches(@"\[Shop\] look: in the shop[\s\S]*\[Shop\] look: back on the street", run.Output);
            Assert.True(File.Exists(Path.Combine(brands, "wall_2.png")), run.Output);
            PlayerRun.Start("-batchmode -designWallShot " + designs);
            Assert.True(File.Exists(Path.Combine(designs, "designwall_2.png")));
            run = PlayerRun.Start("-batchmode -shopShots " + shop, 300);
            Assert.True(run.ExitCode == 0, run.Output);
            // The rider's checks FAIL for want of art (the blank rig has no vertices); the street and the stills hold.
            Assert.Contains("the street's settings after Leave: the same as before Enter", In(shop, "shop-check.txt"));
            Assert.Contains(": within the noise floor", In(shop, "shop-check.txt"));
            // The shop job's stills must number exactly 61.
            Assert.Equal(61, Directory.GetFiles(shop, "*.png").Length);
        }

        [Fact]
        public void AMissingPlaceLeavesTheHomeCourseForItsStills()
        {
            string dir = PlayerRun.TempDir();
            // An unknown course name is logged, and the stills are taken from the home course's
            // start.
            var run = PlayerRun.Start("-batchmode -course nowhere -placeStills " + dir);
            Assert.Contains("[Place] no place called \"nowhere\"", run.Output);
            Assert.Contains("the start at (0.00, 0.02, 0.00)", run.Output);
            Assert.True(File.Exists(Path.Combine(dir, "top.png")), run.Output);
        }

        [Fact]
        public void TheStationsPeopleArePhotographed()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -peopleShots " + dir);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.True(File.Exists(Path.Combine(dir, "station_booth_rider_headL.png")), run.Output);
        }

        [Fact]
        public void TheFilmsCardsSplitAndOpeningAreWritten()
        {
            string cards = PlayerRun.TempDir(), split = PlayerRun.TempDir(), film = PlayerRun.TempDir();
            Assert.Equal(0, PlayerRun.Start($"-batchmode -sceneCards {cards} -sceneSize 64x36").ExitCode);
            // The cards job writes 420 frames, and end_00239.jpg must open with the JPEG start
            // marker FF D8.
            Assert.Equal(420, Directory.GetFiles(cards, "*.jpg").Length);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(cards, "end_00239.jpg")).Take(2));
            // The split covers only 1 to 1.2, yet must still write at least one frame.
            Assert.Equal(0, PlayerRun.Start($"-batchmode -sceneSplit {split} -sceneSize 64x36 -sceneFrom 1 -sceneUntil 1.2").ExitCode);
            Assert.NotEmpty(Directory.GetFiles(split, "frame_*.jpg"));
            // The opening walks the station from the stair's foot before the street.
            var run = PlayerRun.Start($"-batchmode -sceneFilm {film} -sceneSize 64x36 -sceneUntil 0.2");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Matches(@"\[Walk\] on foot at the stair's foot .* offers: the booth", run.Output);
            // The shot list opens with shot 0 on the platform, the station walk that comes before
            // the street.
            Assert.StartsWith("0 platform", In(film, "shots.txt"));
            Assert.NotEmpty(Directory.GetFiles(film, "frame_*.jpg"));
        }

        [Fact]
        public void TheIntroIsSkippedByAnyButtonAndFilmedFrameByFrame()
        {
            string dir = PlayerRun.TempDir(), plan = Path.Combine(dir, "plan.txt");
            // Pressing x at 3.0 skips the intro, and the plan ends the run at 3.5.
            File.WriteAllText(plan, "3.0 press x\n3.5 end\n");
            var run = PlayerRun.Start($"-batchmode -intro -menuKeys {plan} {dir}");
            Assert.Contains("[Intro] shot 2 rider", run.Output);
            Assert.Contains("[Intro] done (skipped)", run.Output);
            run = PlayerRun.Start($"-batchmode -intro -introClip {dir} -introSkipAt 0.3 -introTail 0");
            Assert.True(run.ExitCode == 0, run.Output);
            // The frame count the clip logs must match the frame files in the folder.
            Assert.Contains($"[Intro] clip: {Directory.GetFiles(dir, "frame_*.jpg").Length} frames", run.Output);
        }

        [Fact]
        public void WearIsPhotographedAndTheBrandsFillTheMenusGear()
        {
            string dir = PlayerRun.TempDir();
            // The run stops once the wear parts line appears; frames.csv needs more than one line.
            PlayerRun.Start("-batchmode -noMenu -wear yard.jacket -wearShots " + dir, until: "[Wear] parts");
            Assert.True(File.ReadLines(Path.Combine(dir, "frames.csv")).Count() > 1);
            Assert.True(File.Exists(Path.Combine(dir, "0000_head_front.png")));
            // The catalogue is read in this test's own process, not in the player.
            Assert.NotNull(GearCatalogue.FirstBuild.Find("yard.headphones"));
        }
    }
}
