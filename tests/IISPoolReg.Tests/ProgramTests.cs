/*
 * Tests IISPoolReg in two ways: by running the built program as a child process, and by calling
 * Program's static methods directly. Each test first makes its own temporary copy of
 * stubs/applicationHost.config with Config, which also points APPHOST_CONFIG at that copy for this
 * process. Run passes the same path to the child through the child's own environment. After the
 * program runs, the test reloads the copy and compares pool attributes or application pool
 * assignments as plain strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Xunit;

namespace IISPoolReg.Tests
{
    public class ProgramTests
    {
        const string ServicePage = "http://localhost/WelnorenEDC/EDC.asmx";
        /// <summary>
        /// Five levels up from the build output folder (bin/&lt;configuration&gt;/&lt;framework&gt;
        /// under tests/IISPoolReg.Tests) is the folder that holds stubs/.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        // A temporary copy of stubs/applicationHost.config, changed by edit, that the calls in this process use.
        static string Config(Action<XElement> edit = null)
        {
            string path = Path.GetTempFileName();
            XDocument config = XDocument.Load(Path.Combine(Root, "stubs", "applicationHost.config"));
            // The edit receives the system.applicationHost element, the same one the stub
            // ServerManager reads its pools and sites from.
            edit?.Invoke(config.Root.Element("system.applicationHost"));
            config.Save(path);
            // A ServerManager reads APPHOST_CONFIG when it is constructed, so this variable is
            // what makes direct Program calls later in the test use this copy.
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", path);
            return path;
        }

        static void AddPool(XElement host)
        {
            host.Element("applicationPools").Add(new XElement("add", new XAttribute("name", "EDCPool")));
        }

        // Runs the built program as its users do, with stubs/ first on PATH and Enter typed twice.
        static string Run(string config, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IISPoolReg.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["APPHOST_CONFIG"] = config;
            // The ':' separator is the Unix PATH form, so this puts stubs/ ahead of every other
            // folder only on Unix-like systems.
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            using (Process process = Process.Start(start))
            {
                // The two newlines answer the program's waits for Enter; closing stdin makes any
                // further read see end of input instead of blocking the test.
                process.StandardInput.Write("\n\n");
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from stalling on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every run, the failure paths included, must end with exit code 0.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        // The attributes of a pool and its children, sorted, as name=value.
        static string PoolAttributes(string config, string name)
        {
            // Single throws unless exactly one add element anywhere in the file has this name, so
            // a duplicate pool fails the test.
            XElement pool = XDocument.Load(config).Descendants("add").Single(p => (string)p.Attribute("name") == name);
            // DescendantsAndSelf also collects processModel, recycling and periodicRestart
            // attributes; this is why identityType and time appear beside the pool's own
            // attributes. Ordinal sorting makes the result independent of the XML layout.
            return String.Join(" ", pool.DescendantsAndSelf().SelectMany(e => e.Attributes()).Select(a => a.Name + "=" + a.Value).OrderBy(a => a, StringComparer.Ordinal));
        }

        static string[] ApplicationPools(string config)
        {
            // Applications come back in document order; an application with no applicationPool
            // attribute yields null.
            return XDocument.Load(config).Descendants("application").Select(a => (string)a.Attribute("applicationPool")).ToArray();
        }

        [Fact]
        public void Usage_WithoutOnePoolName_TouchesNothing()
        {
            string config = Config();
            string before = File.ReadAllText(config);
            // Without an argument, the usage line is the entire output and the file stays
            // byte-for-byte the same.
            Assert.Equal("Please run this program with application pool as parameter argument\n", Run(config));
            Assert.Equal(before, File.ReadAllText(config));
        }

        [Fact]
        public void Create_NewPool_WritesClassic32BitPool()
        {
            string config = Config();
            Assert.Contains("32 Bit Classic Pipeline Application Pool Created...\n", Run(config, "EDCPool"));
            // idleTimeout=00:20:00 is twenty minutes, and time=1.05:00:00 is TimeSpan's format for
            // one day and five hours (29 hours).
            Assert.Equal("autoStart=true enable32BitAppOnWin64=true identityType=ApplicationPoolIdentity idleTimeout=00:20:00 managedPipelineMode=Classic managedRuntimeVersion=v2.0 name=EDCPool queueLength=1000 time=1.05:00:00",
                PoolAttributes(config, "EDCPool"));
        }

        [Fact]
        public void Create_ExistingPool_IsReusedAndAssociated()
        {
            string config = Config(AddPool);
            string output = Run(config, "EDCPool");
            Assert.Contains("32 Bit Classic Pipeline Application Pool Found...\n", output);
            Assert.Contains("Success!\n", output);
            // A pool that is found is not reconfigured: it keeps name as its only attribute.
            Assert.Equal("name=EDCPool", PoolAttributes(config, "EDCPool"));
            // Only the second application moves to EDCPool; the first keeps DefaultAppPool.
            Assert.Equal(new[] { "DefaultAppPool", "EDCPool" }, ApplicationPools(config));
        }

        [Theory]
        [InlineData(false, "EDCPool")]
        [InlineData(true, "")]
        public void Create_Failure_IsReportedAndEndsTheRun(bool configExists, string name)
        {
            // There are two causes of failure: a config path that does not exist, so loading
            // fails, or an empty name, which the stub's Add rejects.
            string config = configExists ? Config() : Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            // \z requires Failure to be the last output, so a failed create skips association and
            // the prompt. The name goes into the pattern unescaped, which works because neither
            // value has regex metacharacters.
            Assert.Matches("Create Application Pool '" + name + "' Failed: .+\n\nFailure\n\\z", Run(config, name));
        }

        [Fact]
        public void Associate_MovesWelnorenEdcOntoPool()
        {
            string config = Config();
            Assert.Contains("Application 'WelnorenEDC' Now Associated with a 32 Bit Application Pool\n\nSuccess!\n", Run(config, "EDCPool"));
            Assert.Equal(new[] { "DefaultAppPool", "EDCPool" }, ApplicationPools(config));
        }

        [Fact]
        public void Associate_MissingSite_IsReported()
        {
            // Renaming the first site leaves no site called Default Web Site for the lookup to
            // find.
            string config = Config(host => host.Element("sites").Element("site").SetAttributeValue("name", "Other Site"));
            Assert.Contains("Application 'WelnorenEDC' Failed to Associate with Application Pool: Site: Default Web Site does not exist.\nFailure\n", Run(config, "EDCPool"));
        }

        [Theory]
        [InlineData("Default Web Site")]
        [InlineData("Other Site")]
        public void ServicePage_OpensAfterEnterWhateverTheAssociation(string siteName)
        {
            string config = Config(host => host.Element("sites").Element("site").SetAttributeValue("name", siteName));
            // The service URL is always the last output line, after the prompt, whether or not
            // association succeeded.
            Assert.EndsWith("Press Any Key To Close This Window\n" + ServicePage + "\n", Run(config, "EDCPool"));
        }

        [Fact]
        public void CreateApplicationPool_SpecificUser_WritesUserAndKeepsDefaults()
        {
            string config = Config();
            Program.CreateApplicationPool("EDCPool", ProcessModelIdentityType.SpecificUser, "edc", "secret", "", true, false, ManagedPipelineMode.Classic, 0, TimeSpan.MinValue, 0, TimeSpan.MinValue);
            // The empty runtime version, the zero counts and the TimeSpan.MinValue times leave no
            // attribute at all, so leaving a value out is how these defaults are kept.
            Assert.Equal("autoStart=true enable32BitAppOnWin64=false identityType=SpecificUser managedPipelineMode=Classic name=EDCPool password=secret userName=edc",
                PoolAttributes(config, "EDCPool"));
        }

        [Theory]
        [InlineData("", "edc", "secret", "applicationPoolName")]
        [InlineData("EDCPool", "", "secret", "applicationPoolIdentity")]
        [InlineData("EDCPool", "edc", "", "password")]
        public void CreateApplicationPool_SpecificUserWithoutValue_ThrowsAndWritesNothing(string name, string identity, string password, string parameter)
        {
            string config = Config();
            string before = File.ReadAllText(config);
            // The ArgumentNullException arrives wrapped in a plain Exception; its ParamName tells
            // which of the three values was empty.
            Exception e = Assert.Throws<Exception>(() => Program.CreateApplicationPool(name, ProcessModelIdentityType.SpecificUser, identity, password, "v2.0", true, true, ManagedPipelineMode.Classic, 1000, TimeSpan.MinValue, 0, TimeSpan.MinValue));
            Assert.Equal(parameter, Assert.IsType<ArgumentNullException>(e.InnerException).ParamName);
            // Validation fails before anything is committed, so the file must be unchanged.
            Assert.Equal(before, File.ReadAllText(config));
        }

        [Theory]
        [InlineData("Missing", "Default Web Site", "WelnorenEDC", "Application Pool: Missing does not exist.")]
        [InlineData("DefaultAppPool", "Missing", "WelnorenEDC", "Site: Missing does not exist.")]
        [InlineData("DefaultAppPool", "Default Web Site", "Missing", "Application: Missing was not found")]
        public void AssociateApplicationPool_UnknownName_Throws(string pool, string site, string application, string message)
        {
            Config();
            // The expected messages differ in wording: the third says "was not found" and ends
            // without a period.
            Assert.Equal(message, Assert.Throws<Exception>(() => Program.AssociateApplicationPool(pool, site, application)).Message);
        }

        [Fact]
        public void AssociateApplicationPool_MovesOnlyTheFirstExactPath()
        {
            string config = Config(host =>
            {
                AddPool(host);
                XElement site = host.Element("sites").Element("site");
                // AddFirst puts a lowercase path before the file's applications, and Add appends a
                // second exact match at the end.
                site.AddFirst(new XElement("application", new XAttribute("path", "/welnorenedc"), new XAttribute("applicationPool", "DefaultAppPool")));
                site.Add(new XElement("application", new XAttribute("path", "/WelnorenEDC"), new XAttribute("applicationPool", "DefaultAppPool")));
            });
            Program.AssociateApplicationPool("EDCPool", "Default Web Site", "WelnorenEDC");
            // Worked result: the lowercase path and the first application keep DefaultAppPool, the
            // original /WelnorenEDC moves to EDCPool, and the appended duplicate stays on
            // DefaultAppPool. This shows that matching is case-sensitive and that only the first
            // exact match moves.
            Assert.Equal(new[] { "DefaultAppPool", "DefaultAppPool", "EDCPool", "DefaultAppPool" }, ApplicationPools(config));
        }
    }
}
