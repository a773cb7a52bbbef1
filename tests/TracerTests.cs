/*
 * Checks that the shared Tracer writes entries to a file under ApplicationPath.Logs and filters
 * them by level, including the error logged when a DownloadManager request gets a 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MetaVideoEditorEvolved.Helper.Tests
{
    public class TracerTests
    {
        /// <summary>
        /// Each call switches to a new log file name, so the returned text holds only the entries
        /// written at the given level.
        /// </summary>
        private static string TraceAll(TracerLevel level)
        {
            Tracer tracer = Tracer.TracerInstance;
            tracer.Level = level;
            tracer.FileName = "helper-test-" + Guid.NewGuid();
            tracer.TraceInformation("started");
            tracer.TraceSuccessOperation("done");
            tracer.TraceError("boom");
            using (TestServer server = new TestServer(new Dictionary<string, byte[]>()))
            {
                DownloadManager.RetrieveXmlWebRequest(server.BaseUrl + "missing.xml");
            }
            return File.ReadAllText(Path.Combine(ApplicationPath.Logs, tracer.FileName + ".txt"));
        }

        [Fact]
        public void TheLogHoldsWhatTheLevelLetsThrough()
        {
            string verbose = TraceAll(TracerLevel.Verbose);
            string errors = TraceAll(TracerLevel.Error);
            // Sets the file name to its current value, then expects a later error to still land in
            // that same file.
            Tracer.TracerInstance.FileName = Tracer.TracerInstance.FileName;
            Tracer.TracerInstance.TraceError("again");
            string again = File.ReadAllText(Path.Combine(ApplicationPath.Logs, Tracer.TracerInstance.FileName + ".txt"));

            // Entries read as level, event id and message: 1001 for information, 1002 for success
            // and 1000 for errors.
            Assert.Contains("Information: 1001 : started", verbose);
            Assert.Contains("Information: 1002 : done", verbose);
            Assert.Contains("Error: 1000 : boom", verbose);
            Assert.Contains("Error: 1000 : boom", errors);
            // At Error level the failed download still logs text containing "(404)", while all
            // information entries are dropped.
            Assert.Contains("(404)", errors);
            Assert.DoesNotContain("Information", errors);
            Assert.Contains("Error: 1000 : again", again);
        }
    }
}
