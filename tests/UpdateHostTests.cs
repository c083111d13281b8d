/*
 * Runs PELVOTOR.UpdateHost.exe end to end against a temporary layout. The layout holds a host
 * folder with MissionPlanner.exe and an old plug-in, a staged new plug-in, and an UpdateJob XML
 * that names them. RunJob changes at most one job element, saves job.xml and runs the update host
 * with its path. The tests then check the exit code, result.xml, the state files, the plug-in
 * bytes, and whether MissionPlanner.started.txt shows a restart. By default the job names an
 * already-ended parent process and an empty signer thumbprint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class UpdateHostTests
    {
        private static readonly string Exe = Programs.Output("003_PELVOTORUpdateHost", "PELVOTOR.UpdateHost.exe");
        private static readonly string StandIn = Programs.Output("stubs/MissionPlanner", "MissionPlanner.exe");
        /// <summary>
        /// Five bytes that start like a PE file. Tests compare the plug-in with them to show it was
        /// left untouched.
        /// </summary>
        private static readonly byte[] OldPlugin = { (byte)'M', (byte)'Z', 1, 2, 3 };

        /// <summary>
        /// Field initializers run for each test instance, so every test gets its own folder.
        /// </summary>
        private readonly string _folder = Programs.TempFolder();
        private readonly string _hostDir;
        private readonly string _plugin;
        private readonly string _staged;
        private readonly XElement _job;

        public UpdateHostTests()
        {
            _hostDir = Path.Combine(_folder, "Mission Planner");
            _plugin = Path.Combine(_hostDir, "plugins", "RotateWaypointsPlugin1.dll");
            _staged = Path.Combine(_folder, "staging", "RotateWaypointsPlugin1.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(_plugin));
            Directory.CreateDirectory(Path.GetDirectoryName(_staged));
            File.Copy(StandIn, Path.Combine(_hostDir, "MissionPlanner.exe"));
            File.WriteAllBytes(_plugin, OldPlugin);
            // The stand-in's own PE image serves as the new plug-in.
            File.Copy(StandIn, _staged);
            string state = Path.Combine(_folder, "state");
            // ParentPid names an ended process and ExpectedSha256 matches the staged file, so the
            // default job succeeds. The second Arg holds a space and must reach the host as one
            // argument.
            _job = new XElement("UpdateJob",
                new XElement("PayloadKind", "PluginDll"),
                new XElement("ParentPid", EndedProcessId()),
                new XElement("ParentStartUtcTicks", 0),
                new XElement("StagedDll", _staged),
                new XElement("ExpectedSha256", Sha256(_staged)),
                new XElement("ExpectedSignerThumbprint", string.Empty),
                new XElement("TargetDll", _plugin),
                new XElement("HostExe", Path.Combine(_hostDir, "MissionPlanner.exe")),
                new XElement("HostWorkingDirectory", _hostDir),
                new XElement("SafeVersionFile", Path.Combine(state, "version.txt")),
                new XElement("SafePackageShaFile", Path.Combine(state, "package.sha256")),
                new XElement("ReadyFile", Path.Combine(state, "ready")),
                new XElement("ResultFile", Path.Combine(state, "result.xml")),
                new XElement("LogFile", Path.Combine(state, "update.log")),
                new XElement("FromVersion", "1.0.0"),
                new XElement("ToVersion", "1.1.0"),
                new XElement("HostArguments", new XElement("Arg", "--updated"), new XElement("Arg", "two words")));
        }

        private static int EndedProcessId()
        {
            // Starts the Unix true command and waits, so the returned id belongs to a process that
            // has already exited.
            using (Process process = Process.Start("true"))
            {
                process.WaitForExit();
                return process.Id;
            }
        }

        private static string Sha256(string path)
        {
            // Uppercase hex without dashes, so bytes AB CD give "ABCD"; a SHA-256 hash gives 64
            // characters.
            return BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
        }

        private string State(string name)
        {
            return Path.Combine(_folder, "state", name);
        }

        private int RunJob(string element = null, object value = null)
        {
            // An override stays in _job, so later runs in the same test keep it.
            if (element != null) _job.Element(element).Value = value.ToString();
            string jobFile = Path.Combine(_folder, "job.xml");
            _job.Save(jobFile);
            string output;
            return Programs.Run(Exe, null, out output, jobFile);
        }

        private string HostStarts(bool expected)
        {
            string started = Path.Combine(_hostDir, "MissionPlanner.started.txt");
            // When a start is expected, polls up to 100 times at 100 ms, ten seconds in all.
            // Otherwise it looks once without waiting.
            for (int i = 0; expected && i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
            return File.Exists(started) ? File.ReadAllText(started) : null;
        }

        private void AssertFailedAndUnchanged(string messagePart = "")
        {
            XElement result = XElement.Load(State("result.xml"));
            Assert.Equal("false", (string)result.Attribute("success"));
            Assert.Equal("UPDATE_FAILED", (string)result.Attribute("code"));
            // The default empty part matches any message.
            Assert.Contains(messagePart, (string)result.Attribute("message"));
            Assert.Equal(OldPlugin, File.ReadAllBytes(_plugin));
        }

        [Fact]
        public void UpdateSwapsThePluginAndRestartsTheHost()
        {
            byte[] staged = File.ReadAllBytes(_staged);
            // A successful run also writes the .ver file and version.txt with ToVersion,
            // package.sha256 with the expected hash, result.xml and the ready file. It then
            // restarts the host with the job's arguments, which MissionPlanner.exe records joined
            // by '|'.
            Assert.Equal(0, RunJob());

            Assert.Equal(staged, File.ReadAllBytes(_plugin));
            Assert.Equal("1.1.0", File.ReadAllText(_plugin + ".ver").Trim());
            Assert.Equal("1.1.0", File.ReadAllText(State("version.txt")).Trim());
            Assert.Equal(_job.Element("ExpectedSha256").Value, File.ReadAllText(State("package.sha256")).Trim());
            XElement result = XElement.Load(State("result.xml"));
            Assert.Equal("true", (string)result.Attribute("success"));
            Assert.Equal("UPDATED", (string)result.Attribute("code"));
            Assert.True(File.Exists(State("ready")));
            Assert.Equal("--updated|two words", HostStarts(true).Trim());
        }

        [Fact]
        public void InvalidCallsAndJobsAreRefused()
        {
            string output;
            // A call with no job path gives exit code 2. A target outside the host's plugins
            // folder is refused with exit code 1, leaving no ready file and the plug-in unchanged.
            Assert.Equal(2, Programs.Run(Exe, null, out output));

            Assert.Equal(1, RunJob("TargetDll", Path.Combine(_folder, "RotateWaypointsPlugin1.dll")));
            Assert.False(File.Exists(State("ready")));
            Assert.Equal(OldPlugin, File.ReadAllBytes(_plugin));
        }

        [Fact]
        public void ShaMismatchKeepsThePluginAndRestartsTheHost()
        {
            // Sixty-four zeros do not match the staged file's hash. The failure must name SHA-256,
            // and the host is still restarted.
            Assert.Equal(1, RunJob("ExpectedSha256", new string('0', 64)));
            AssertFailedAndUnchanged("SHA-256");
            Assert.Equal("--updated|two words", HostStarts(true).Trim());
        }

        [Fact]
        public void HostThatStillRunsIsNotReplacedNorRestarted()
        {
            // The test process itself is still running, so the update must fail and the host must
            // not be started again.
            Assert.Equal(1, RunJob("ParentPid", Process.GetCurrentProcess().Id));
            AssertFailedAndUnchanged("Mission Planner");
            Assert.Null(HostStarts(false));
        }

        [Fact]
        public void SignedPluginWithThePinnedSignerIsApplied()
        {
            string thumbprint = SignStaged();
            // With the signer's thumbprint pinned, the log must record the verified signer and the
            // plug-in must change.
            Assert.Equal(0, RunJob("ExpectedSignerThumbprint", thumbprint));
            Assert.Contains("Authenticode verified. signer=" + thumbprint, File.ReadAllText(State("update.log")));
            Assert.NotEqual(OldPlugin, File.ReadAllBytes(_plugin));
        }

        [Fact]
        public void PinnedUpdateRefusesAnotherSignerOrAnUnsignedPlugin()
        {
            string thumbprint = SignStaged();
            // Forty hex characters form a well-formed SHA-1 thumbprint that differs from the
            // signer's.
            Assert.Equal(1, RunJob("ExpectedSignerThumbprint", new string('A', 40)));
            AssertFailedAndUnchanged();

            File.Copy(StandIn, _staged, true);
            // The hash is updated so the unsigned file passes the SHA-256 check. The failure must
            // then come from the signature check, with 0x800B0100 in its message.
            _job.Element("ExpectedSha256").Value = Sha256(_staged);
            Assert.Equal(1, RunJob("ExpectedSignerThumbprint", thumbprint));
            AssertFailedAndUnchanged("0x800B0100");
        }

        /// <summary>Signs the staged plug-in with a throw-away self-signed certificate; returns its SHA-1 thumbprint.</summary>
        private string SignStaged()
        {
            string key = Path.Combine(_folder, "key.pem");
            string cert = Path.Combine(_folder, "cert.pem");
            string unsigned = _staged + ".unsigned";
            string output;
            // Makes a self-signed RSA 2048 certificate valid for one day, with an unencrypted key.
            Assert.Equal(0, Programs.Run("openssl", null, out output, "req", "-x509", "-newkey", "rsa:2048", "-nodes",
                "-keyout", key, "-out", cert, "-days", "1", "-subj", "/CN=Update Test Signer"));
            // osslsigncode writes the signed copy to the staged path, so the unsigned file is
            // moved aside first.
            File.Move(_staged, unsigned);
            Assert.Equal(0, Programs.Run("osslsigncode", null, out output, "sign", "-certs", cert, "-key", key, "-in", unsigned, "-out", _staged));
            // Signing changes the file, so the expected hash is recomputed.
            _job.Element("ExpectedSha256").Value = Sha256(_staged);
            // Dropping the PEM armour lines and joining the rest gives the certificate's DER bytes
            // in Base64.
            string base64 = string.Concat(File.ReadAllLines(cert).Where(line => !line.StartsWith("-----")));
            return new X509Certificate2(Convert.FromBase64String(base64)).Thumbprint;
        }
    }
}
