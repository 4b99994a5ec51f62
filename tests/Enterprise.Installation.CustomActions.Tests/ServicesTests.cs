/*
 * Tests InstallerServicesFactory and the session logger it creates. On a non-silent run the
 * factory's progress consumer drops messages and reports no interruption, while its logger writes
 * to the session log. The logger writes message text as given, behind a bracketed stamp that
 * starts with a two-digit 24-hour hour. Errors go to the event log as well, but information and
 * warnings do not.
 */
using System;
using System.IO;
using System.Linq;
using Enterprise.Common.Logging;
using Enterprise.Installation.CustomActions.Actions;
using Example;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void ServicesFactoryGivesTheSessionLoggerAndTheEmptyProgressConsumerOnANonSilentRun()
        {
            using (var installation = new TestInstallation())
            using (var servicesFactory = new InstallerServicesFactory())
            {
                var sessionManager = new SessionManager { Session = new InstallerSession(installation.Session) };
                // The default UILevel=5 makes this a non-silent run.
                var progressConsumer = servicesFactory.CreateInstallationProgressConsumer<DemoActionProperties>(installation.Session, sessionManager);
                progressConsumer.LogMessage("progress", EventSeverity.Error);
                servicesFactory.CreateLogger(installation.Session).WriteInformation("logged");

                Assert.False(progressConsumer.IsInstallationInterrupted());
                Assert.Contains("] logged", installation.Log);
                // The message sent to the progress consumer never reaches the session log.
                Assert.DoesNotContain("progress", installation.Log);
            }
        }

        [Fact]
        public void SessionLoggerWritesBracketsAsWrittenWithA24HourStampAndErrorsToTheEventLog()
        {
            using (var installation = new TestInstallation())
            {
                var eventLogFolder = Path.Combine(installation.Folder, "events");
                // Mono reads MONO_EVENTLOG_TYPE to keep event log entries as files under the given
                // local folder. The variable is set before the factory exists and cleared in
                // finally so other tests get the default.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
                string hourBefore, hourAfter;
                try
                {
                    using (var servicesFactory = new InstallerServicesFactory())
                    {
                        var logger = servicesFactory.CreateLogger(installation.Session);
                        // The hour is read before and after the write, so the check still passes
                        // if the clock rolls over to the next hour in between.
                        hourBefore = DateTime.Now.ToString("HH");
                        // The brackets and backslash check that the text is written verbatim, with
                        // no format or escape processing.
                        logger.Write(EventSeverity.Information, "value [x] in [\\[]");
                        hourAfter = DateTime.Now.ToString("HH");
                        logger.WriteError("failure [1]");
                        logger.WriteWarning("only a warning");
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                }

                var line = installation.Log.Split('\n').First(l => l.Contains("value"));
                Assert.EndsWith("] value [x] in [\\[]", line.TrimEnd('\r'));
                // Characters 1 and 2 of the line, right after the opening bracket, must be one of
                // the two hours read around the write.
                Assert.Contains(line.Substring(1, 2), new[] { hourBefore, hourAfter });
                Assert.Contains("] failure [1]", installation.Log);
                // Joins every .log file under the event folder, whatever subfolders Mono creates.
                var events = string.Concat(Directory.GetFiles(eventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.Contains("failure [1]", events);
                Assert.DoesNotContain("value", events);
                Assert.DoesNotContain("only a warning", events);
            }
        }
    }
}
