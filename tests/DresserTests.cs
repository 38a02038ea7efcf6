// The detail shots, the plane tree and the dresser's jobs, each started as the README starts the Player.
using System;
using System.IO;
using System.Linq;
using NorvaLor.Trees;
using UnityEngine;
using Xunit;

namespace NorvaLor.Tests
{
    public class DresserTests
    {
        /// <summary>
        /// Writes text to a file in dir and returns the full path, ready to pass on the command
        /// line.
        /// </summary>
        static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void DetailShotsWriteAStillPerViewSkipABadLineAndQuit()
        {
            string dir = PlayerRun.TempDir(), outDir = Path.Combine(dir, "out");
            // Only front, with the eight base fields, and move, which adds 3 frames and a target,
            // make files: one still for front and three numbered ones for move. "bad 1 2" is too
            // short and is logged as skipped.
            string views = Write(dir, "views.txt", "# name ex ez eh ax az ah fov [frames tx tz]\nfront 0 -5 2 0 10 1 60\nbad 1 2\nmove 0 0 2 0 10 1 50 3 0 5\n");
            var run = PlayerRun.Start($"-batchmode -detailShots \"{views}\" -detailOut \"{outDir}\" -stillSize 32x18");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[DetailShots] skipped: bad 1 2", run.Output);
            // The names are sorted ordinally so the check does not depend on the order GetFiles
            // returns them in.
            Assert.Equal(new[] { "front.png", "move_00000.jpg", "move_00001.jpg", "move_00002.jpg" },
                Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void APlaneTreeBuildsItsThreeLevelsOnAwake()
        {
            var go = new GameObject("Tree");
            // The object starts inactive so the material is set before activation runs Awake,
            // which builds the levels.
            go.SetActive(false);
            var tree = go.AddComponent<PlaneTree>();
            tree.material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            go.SetActive(true);
            Mesh[] levels = Array.ConvertAll(new[] { 0, 1, 2 }, l => go.transform.Find("LOD" + l).GetComponent<MeshFilter>().sharedMesh);
            // Each LOD child must have fewer vertices than the one before it, and LOD2 must still
            // have some.
            Assert.True(levels[0].vertexCount > levels[1].vertexCount && levels[1].vertexCount > levels[2].vertexCount && levels[2].vertexCount > 0);
            // The full-detail mesh must top out between 6 and 12 units high.
            Assert.InRange(levels[0].bounds.max.y, 6f, 12f);
            Assert.NotNull(go.GetComponent<LODGroup>());
        }

        [Fact]
        public void DressPlacesAPictureFromItsScriptSavesItAndQuits()
        {
            // -dress takes its folder; -dressDemo drives the dresser's own commands in place of the keys and mouse.
            string dir = PlayerRun.TempDir(), folder = Path.Combine(dir, "street");
            Directory.CreateDirectory(Path.Combine(folder, "pictures"));
            File.WriteAllBytes(Path.Combine(folder, "pictures", "red.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
            // The script runs at 10 fps and 32x18 pixels: it poses the camera at (0,3,10) with
            // pitch 80, then places a picture with s 0.2.
            string script = Write(dir, "script.json", "{\"fps\":10,\"size\":[32,18],\"steps\":[{\"do\":\"pose\",\"at\":[0,3,10],\"pitch\":80},{\"do\":\"place\",\"s\":0.2}]}");
            var run = PlayerRun.Start($"-batchmode -dress \"{folder}\" -dressDemo \"{dir}\" \"{script}\"");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "frames"), "f_*.png").Length);
            // placements.json, read back through DressData, must hold exactly one placement, and
            // that placement must be of red.png.
            var placed = NorvaLor.Dresser.DressData.FromJson(File.ReadAllText(Path.Combine(folder, "placements.json"))).placements;
            Assert.Equal("red.png", Assert.Single(placed).picture);
            // The placed normal must point nearly straight up (y over 0.9); run.Output becomes the
            // failure message.
            Assert.True(placed[0].normal.y > 0.9f, run.Output);
        }

        [Fact]
        public void DressScoutWritesWhatItsCrossFindsAtEveryStop()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start($"-batchmode -dressScout \"{dir}\" -dressFolder \"{Path.Combine(dir, "street")}\"");
            Assert.Equal(0, run.ExitCode);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "scout.txt"));
            // Fifty-seven lines are expected; the first must name the z010 left shot and report
            // ground, and a z280 down still must exist.
            Assert.Equal(57, lines.Length);
            Assert.StartsWith("scout_z010_left.png  ground ", lines[0]);
            Assert.True(File.Exists(Path.Combine(dir, "scout_z280_down.png")));
        }
    }
}
