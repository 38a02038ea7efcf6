// The rig's jobs, started as the README starts them: the rider's rig stepping with the ride, the rig lab
// over the first scene's rider, its probe self-test and the garment preset override.
using System.IO;
using Xunit;

namespace NorvaLor.Tests
{
    public class RigTests
    {
        [Fact]
        public void RiderRigBendsTheKneesAsTheAutopilotRides()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot -bodyProbe -autopilotOut \"" + dir + "\"", 300);
            // body.csv: one row per frame the bound rig was measured; kneeF is its third column. The
            // placeholder's rest legs are straight, so a bent knee means the rig stepped.
            string[] rows = File.ReadAllLines(Path.Combine(dir, "body.csv"));
            Assert.True(rows.Length > 10, run.Output);
            float most = 0f;
            for (int i = 1; i < rows.Length; i++)
                most = System.Math.Max(most, float.Parse(rows[i].Split(',')[3], System.Globalization.CultureInfo.InvariantCulture));
            Assert.True(most > 10f, "largest front knee flexion " + most);
        }

        [Fact]
        public void RigLabMeasuresTheRiderAndWritesItsReport()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -riglab -labOut \"" + dir + "\" -labOnly Ride_Neutral -labNoImages", 300);
            // 0 or 2 is a gate verdict; 3 (no rig) and 4 (lab error) mean the job broke.
            Assert.True(run.ExitCode == 0 || run.ExitCode == 2, run.Output);
            Assert.Contains("[RigLab] finished, exit code " + run.ExitCode, run.Output);
            Assert.Contains("RESULT:", File.ReadAllText(Path.Combine(dir, "report.txt")));
            string json = File.ReadAllText(Path.Combine(dir, "metrics.json"));
            Assert.Contains("\"selfTest\": false", json);
            Assert.Contains("\"name\": \"Ride_Neutral\"", json);
        }

        [Fact]
        public void ProbeSelfTestPassesOnThePosedRider()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -riglab -labSelfTest -labOut \"" + dir + "\"", 300);
            Assert.True(run.ExitCode == 0, run.Output + File.ReadAllText(Path.Combine(dir, "report.txt")));
            Assert.Contains("\"selfTest\": true", File.ReadAllText(Path.Combine(dir, "metrics.json")));
        }

        [Fact]
        public void GarmentFileOverridesThePresetsAndABadOneIsLogged()
        {
            string dir = PlayerRun.TempDir();
            string good = Path.Combine(dir, "good.json"), bad = Path.Combine(dir, "bad.json");
            File.WriteAllText(good, "{ \"presets\": [ { \"kind\": \"hood\", \"stiffness\": 12 } ] }");
            File.WriteAllText(bad, "{ not json");
            var ok = PlayerRun.Start("-batchmode -riglab -labOnly none -labOut \"" + dir + "\" -garment \"" + good + "\"", 300);
            Assert.Contains("[Garment] -garment " + good + ": 1 preset rows", ok.Output);
            var broken = PlayerRun.Start("-batchmode -riglab -labOnly none -labOut \"" + dir + "\" -garment \"" + bad + "\"", 300);
            Assert.Contains("[Garment] -garment " + bad + " not read", broken.Output);
            Assert.NotEqual(4, broken.ExitCode);
        }
    }
}
