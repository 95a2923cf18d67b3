/*
 * Checks that LogTracing writes messages into a per-day trace file under a given base path, and
 * that its background worker ends once logging is switched off. Because the writing happens on
 * that worker, the test polls the file until the expected lines appear.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Registration.Tests
{
    public class LogTracingTests
    {
        [Fact]
        public void MessagesGoToTheDaysTraceFileUnderTheBasePath()
        {
            // A fresh folder per run keeps trace files from earlier runs out of the result.
            string basePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The same path as the program builds it: a Windows folder separator, then <name>_<date>.txt.
            string traceFile = basePath + "\\" + "Registration_" + DateTime.Now.ToString("ddMMMMyyyy") + ".txt";

            LogTracing.AppendToTraceLog("first", basePath, "Registration");
            LogTracing.AppendToTraceLog("second", basePath, "Registration");

            string[] lines = null;
            // Polls up to 50 times at 100 ms, about five seconds in all, until the banner and both
            // messages are present.
            for (int i = 0; i < 50 && (lines == null || lines.Length < 3); i++)
            {
                Thread.Sleep(100);
                // Opened with FileShare.ReadWrite so reading does not fail while the logger may
                // still hold the file open.
                using (var reader = new StreamReader(new FileStream(traceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    lines = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            // The file starts with a banner line; each message follows on its own line, ending in
            // " - " and its text after a prefix.
            Assert.Equal("**** LOGGING BEGINS ****", lines[0]);
            Assert.EndsWith(" - first", lines[1]);
            Assert.EndsWith(" - second", lines[2]);

            // As the program's Exit handler does: the idle worker must end, or the process never exits.
            LogTracing.SetIsLogging(false);
            // workerThread is private and static, so it is read through reflection; Join returns
            // false if the thread has not ended within five seconds.
            var worker = (Thread)typeof(LogTracing).GetField("workerThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(worker.Join(5000));
        }
    }
}
