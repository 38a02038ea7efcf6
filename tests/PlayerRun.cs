// Starts the built Player as the README does (flags on its command line, a temporary persistentDataPath)
// and hands back its exit code and output, so the jobs' tests read what the program itself wrote.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NorvaLor.Tests
{
    public sealed class PlayerRun
    {
        public int ExitCode;
        public string Output;
        public string DataPath;

        public static PlayerRun Start(string args, int timeoutSeconds = 120, string dataPath = null)
        {
            dataPath ??= TempDir();
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\" " + args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            info.Environment["PERSISTENT_DATA_PATH"] = dataPath;
            var output = new StringBuilder();
            using var process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                process.Kill(true);
                throw new TimeoutException("Player " + args + " ran past " + timeoutSeconds + " s:\n" + output);
            }
            process.WaitForExit();
            return new PlayerRun { ExitCode = process.ExitCode, Output = output.ToString(), DataPath = dataPath };
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norvalor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
