using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace czsmcap.Tests
{
    /// <summary>Runs the built czsmcap.exe under Mono, each run in a working folder of its own.</summary>
    public static class Czsmcap
    {
        public static readonly string Root = findRoot(AppDomain.CurrentDomain.BaseDirectory);
        // The test assembly sits in tests/czsmcap.Tests/bin/CONFIGURATION/net48.
        static readonly string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static readonly string Exe = Path.Combine(Root, "czsmcap", "bin", configuration, "net48", "czsmcap.exe");
        public static readonly string Companion = Path.Combine(Root, "stubs", "briribex", "bin", configuration, "net48", "briribex.exe");

        static string findRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "czsmcap.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "czsmcap-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A working folder with the stand-in companion (built executable) copied in.</summary>
        public static string NewFolderWithCompanion()
        {
            string dir = NewFolder();
            File.Copy(Companion, Path.Combine(dir, "briribex.exe"));
            return dir;
        }

        static ProcessStartInfo startInfo(string dir, string display, string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            if (display != null)
                info.EnvironmentVariables["DISPLAY"] = display;
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "win32");
            return info;
        }

        /// <summary>Runs czsmcap with the given arguments, asserts exit code 0 and returns what it printed.</summary>
        public static string RunOnScreen(string dir, string display, params string[] args)
        {
            using (Process process = Process.Start(startInfo(dir, display, "mono", "\"" + Exe + "\" " + string.Join(" ", args))))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "czsmcap did not end: " + output);
                Assert.True(process.ExitCode == 0, "exit code " + process.ExitCode + ": " + output);
                return output;
            }
        }

        public static string Run(string dir, params string[] args)
        {
            return RunOnScreen(dir, null, args);
        }

        /// <summary>
        /// Runs `czsmcap e` in a terminal, as a user does (Mono handles Ctrl+C only there), waits
        /// until ready says so, then types Ctrl+C. Returns what the terminal showed.
        /// </summary>
        public static string RunUntilCtrlC(string dir, string display, Func<string, bool> ready)
        {
            // exec: a shell (dash) left waiting would die of the Ctrl+C itself.
            string command = "exec mono '" + Exe + "' e";
            var info = startInfo(dir, display, "env", "--default-signal=INT script -qfec \"" + command + "\" /dev/null");
            var output = new StringBuilder();
            using (Process process = new Process { StartInfo = info })
            {
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                DateTime deadline = DateTime.Now.AddSeconds(30);
                while (!ready(text(output)) && DateTime.Now < deadline)
                    Thread.Sleep(100);
                Assert.True(ready(text(output)), "not ready: " + text(output));
                process.StandardInput.Write('\x03');
                process.StandardInput.Flush();
                Assert.True(process.WaitForExit(30000), "czsmcap did not end: " + text(output));
                process.WaitForExit(); // lets the last output lines arrive
                Assert.True(process.ExitCode == 0, "exit code " + process.ExitCode + ": " + text(output));
            }
            return text(output);
        }

        static string text(StringBuilder output)
        {
            lock (output)
                return output.ToString();
        }
    }
}
