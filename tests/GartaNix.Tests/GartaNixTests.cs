/*
 * Runs GartaNix.exe and the TordeVan service executable under mono and checks their exit codes,
 * console text and written files. Processes builds each command line from the repository root, and
 * RunClient waits for the client to exit. PullTests share one TordeVan process through the StandIn
 * class fixture, started before its first test and killed after its last. That process keeps a
 * single session and a single report-request clock for every caller, so each test's calls act on
 * the state the tests before it left. Expected records come straight from the same Records.xml
 * that the service serves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GartaNix.Tests
{
    /// <summary>
    /// Runs the programs of this repository under mono as their own processes, as a user does:
    /// GartaNix ends with Environment.Exit, so it can't run inside the test host.
    /// </summary>
    static class Processes
    {
        /// <summary>
        /// Climbs five folders from the test binaries' folder to reach the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        public static Process Start(string exePath, string arguments)
        {
            // The executable path is quoted so spaces survive, but arguments go through as given.
            // Redirecting output needs UseShellExecute off, and the temp working directory keeps
            // relative output out of the repository.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Root, exePath) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetTempPath()
            });
        }

        /// <summary>
        /// Runs GartaNix.exe to its end.
        /// </summary>
        /// <param name="arguments">Its command line</param>
        /// <returns>Its exit code and all it wrote to the console</returns>
        public static (int ExitCode, string Output) RunClient(string arguments)
        {
            using (Process client = Start("src/Peltalor-DataService-Sample-Client/bin/Debug/net48/GartaNix.exe", arguments))
            {
                // Reads all output before waiting, since waiting first could block once the pipe
                // buffer fills while the child still writes.
                string output = client.StandardOutput.ReadToEnd();
                client.WaitForExit();
                return (client.ExitCode, output);
            }
        }
    }

    public class CommandLineTests
    {
        [Fact]
        public void MissingPasswordAndUncreatableOutputFileEndTheRun()
        {
            var noPassword = Processes.RunClient("-u ouruser");
            Assert.Equal(1, noPassword.ExitCode);
            Assert.StartsWith("No password specified." + Environment.NewLine + "Usage: ", noPassword.Output);

            // The folder is named by a fresh Guid, so it doesn't exist and the file can't be
            // created.
            var noFolder = Processes.RunClient("-u ouruser -p \"our&password\" -f " + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "out.xml"));
            Assert.Equal(1, noFolder.ExitCode);
            Assert.StartsWith("Unable to create output file: ", noFolder.Output);
        }
    }

    /// <summary>
    /// The stand-in for the TordeVan data web service in stubs/, started once for the tests that talk to it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process service = Processes.Start("stubs/TordeVan/bin/Debug/net48/TordeVan.exe", "");

        public StandIn()
        {
            // Blocks until the service prints its first line, which it does only after its
            // listener has started, so no test connects too early.
            service.StandardOutput.ReadLine();  // It says so once it listens.
        }

        public void Dispose()
        {
            // The service loops forever, so it must be killed.
            service.Kill();
            service.Dispose();
        }
    }

    public class PullTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Takes every child of the root, while the service keeps only PeltalorDataRecord elements.
        /// </summary>
        private static readonly List<XElement> records = XElement.Load(Path.Combine(Processes.Root, "stubs/TordeVan/Records.xml")).Elements().ToList();

        private static void assertPulled(IEnumerable<XElement> expected, XDocument pulled)
        {
            Assert.Equal("utf-16", pulled.Declaration.Encoding);
            Assert.Equal("PeltalorDataRecords", pulled.Root.Name);
            // Compares the serialized records as ordered sequences, so the page order and the
            // records' order inside each page both count.
            Assert.Equal(expected.Select(record => record.ToString()), pulled.Root.Elements().Select(record => record.ToString()));
        }

        [Fact]
        public void PullsEveryPageToTheConsole()
        {
            var pull = Processes.RunClient("-u ouruser -p \"our&password\"");
            Assert.Equal(0, pull.ExitCode);
            assertPulled(records, XDocument.Parse(pull.Output));
        }

        [Fact]
        public void PullsToAUtf16File()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var pull = Processes.RunClient("-u ouruser -p \"our&password\" -f " + path);
            Assert.Equal(0, pull.ExitCode);
            Assert.DoesNotContain("PeltalorDataRecord", pull.Output);
            // These two bytes are the UTF-16 little-endian byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(path).Take(2));
            assertPulled(records, XDocument.Load(path));
            File.Delete(path);
        }

        [Fact]
        public void FiltersKeepOnlyTheRecordsThatPass()
        {
            // The service keeps a record only if every filter that is set to true has a true field
            // in it. The expected set here treats these two flags as the Refereed and
            // ElectronicEdition filters.
            var pull = Processes.RunClient("-u ouruser -p \"our&password\" -fr true -fee true");
            Assert.Equal(0, pull.ExitCode);
            assertPulled(records.Where(record => (bool)record.Element("Refereed") && (bool)record.Element("ElectronicEdition")), XDocument.Parse(pull.Output));
        }

        [Fact]
        public void RefusalsOfTheService()
        {
            var wrongPassword = Processes.RunClient("-u ouruser -p wrongpassword");
            Assert.Equal(1, wrongPassword.ExitCode);
            // The service only answers AccessDenied; the counted attempts and this wording come
            // from the client.
            Assert.Equal("3 LogOn attempts failed, quitting logon.  Last message was: Access Denied for that username and password."
                + Environment.NewLine, wrongPassword.Output);

            // A report requested just before the client's own request: the client meets CallLimitExceeded, waits and goes on.
            using (var service = new TordeVan.TordeVan("http://localhost:8080/TordeVan.asmx"))
            {
                // The &amp; entity decodes to the same password the client gets on its command
                // line.
                string token = XElement.Parse(service.DataExchange("<ApiCallData><Api>LogOn</Api><AuthenticationData>"
                    + "<UserName>ouruser</UserName><Password>our&amp;password</Password></AuthenticationData></ApiCallData>")).Element("Token").Value;
                // Refused too when a test before asked less than the limit ago; either way the limit starts again.
                Record.Exception(() => service.DataExchange("<ApiCallData><Api>RequestReportToken</Api><Token>" + token + "</Token><RequestReportToken>"
                    + "<FilterActive>False</FilterActive><FilterAcademicScholarly>False</FilterAcademicScholarly>"
                    + "<FilterRefereed>False</FilterRefereed><FilterElectronicEdition>False</FilterElectronicEdition></RequestReportToken></ApiCallData>"));
            }
            Stopwatch watch = Stopwatch.StartNew();
            var pull = Processes.RunClient("-u ouruser -p \"our&password\"");
            Assert.Equal(0, pull.ExitCode);
            // A pull with no refusal finishes well inside this bound. It can only take this long
            // if the service's clock, reset by the report request just made, refused the client
            // and the client waited before trying again.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(4), "The client did not meet the call limit.");
            assertPulled(records, XDocument.Parse(pull.Output));
        }
    }
}
