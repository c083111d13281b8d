/*
 * Finds the build outputs of the programs under test and runs them as child processes with
 * captured standard output. TempFolder gives each caller a new empty folder under the temp path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share environment variables and temp folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Finds the built programs and runs them as processes.</summary>
    internal static class Programs
    {
        /// <summary>
        /// Four levels up from the test assembly's folder, so &lt;root&gt;/tests/bin/Debug/net48
        /// gives &lt;root&gt;.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        internal static string Output(string project, string file)
        {
            return Path.Combine(Root, project, "bin", "Debug", "net48", file);
        }

        internal static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static int Run(string exe, IDictionary<string, string> environment, out string output, params string[] args)
        {
            // Every argument is wrapped in double quotes, so arguments with spaces stay single
            // arguments.
            ProcessStartInfo info = new ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child. The child then gets 60 seconds to exit.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), exe + " did not exit");
                return process.ExitCode;
            }
        }
    }
}
