// Starts the built Player as the README does (flags on its command line, a temporary persistentDataPath)
// and hands back its exit code and output, so the jobs' tests read what the program itself wrote.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The jobs start Players and the online tests time datagrams: one test at a time keeps them to their clocks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaLor.Tests
{
    public sealed class PlayerRun
    {
        public int ExitCode;
        public string Output;
        public string DataPath;

        /// <summary>Runs the Player with <paramref name="args"/> until it quits, or until it prints a line
        /// holding <paramref name="until"/> (then it is stopped: a run that never quits by itself).</summary>
        public static PlayerRun Start(string args, int timeoutSeconds = 120, string dataPath = null, string until = null, string certFile = null)
        {
            dataPath ??= TempDir();
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Player"), args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            info.Environment["PERSISTENT_DATA_PATH"] = dataPath;
            if (certFile != null) info.Environment["SSL_CERT_FILE"] = certFile;   // trusts the server stand-in's certificate
            var output = new StringBuilder();
            using var process = new Process { StartInfo = info };
            var seen = new ManualResetEventSlim();
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                if (until != null && e.Data.Contains(until)) seen.Set();
            };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            var exited = new ManualResetEvent(false);
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => exited.Set();
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            int which = WaitHandle.WaitAny(new WaitHandle[] { exited, seen.WaitHandle }, timeoutSeconds * 1000);
            if (which == 1) process.Kill(true);
            else if (which == WaitHandle.WaitTimeout)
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
