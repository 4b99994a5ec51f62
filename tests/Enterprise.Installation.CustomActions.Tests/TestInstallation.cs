/*
 * Gives each test an isolated installation: a session built from property strings on top of
 * defaults, with its log file and install and data folders inside a unique temporary folder.
 * Answers queued with Answer are used in order by the questions an action asks. Run and its
 * variants hand the session and an action factory to Program.Run. The assembly attribute turns off
 * parallel tests, because tests change process-wide state such as the current directory and
 * environment variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Enterprise.Installation.CustomActions;
using Example;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Installation.CustomActions.Tests
{
    /// <summary>
    /// One installation for a test: the engine stand-in's session with a log file in a folder of its own, and the
    /// example's host that runs actions on it.
    /// </summary>
    internal sealed class TestInstallation : IDisposable
    {
        public TestInstallation(params string[] properties)
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance gets a new
            // folder name.
            Folder = Path.Combine(Path.GetTempPath(), "cat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // The defaults come first. Each string is split at its first '=' only, so values may
            // contain '='. Grouping by name and taking the last value lets a test's property
            // replace a default, as when PRODUCT_VERSION=3.4.567 overrides 2.1.300.
            Session = new Session(new[] { "PRODUCT_VERSION=2.1.300", "ProductName=Demo", "UILevel=5", "SERVICE_ACCOUNT_DLG_USER_TYPE=Local" }.Concat(properties)
                .Select(property => property.Split(new[] { '=' }, 2))
                .GroupBy(property => property[0])
                .ToDictionary(group => group.Key, group => group.Last()[1]));
            Session["MsiLogFileLocation"] = Path.Combine(Folder, "install.log");
            // An INSTALLDIR given by the test is kept. Otherwise the session points to the install
            // folder inside this instance's folder.
            Session["INSTALLDIR"] = Session["INSTALLDIR"].Length > 0 ? Session["INSTALLDIR"] : InstallDir;
            Session["DATADIR"] = DataDir;
            Session.Input = new StringReader(string.Empty);
        }

        public Session Session { get; }

        public string InstallDir
        {
            get { return Path.Combine(Folder, "install"); }
        }

        public string DataDir
        {
            get { return Path.Combine(Folder, "data"); }
        }

        public string Folder { get; }

        public string Log
        {
            // Returns the empty string until something has written the log file.
            get { return File.Exists(Session["MsiLogFileLocation"]) ? File.ReadAllText(Session["MsiLogFileLocation"]) : string.Empty; }
        }

        /// <summary>
        /// Answers are queued in the order given, and the method returns this so it can be chained
        /// onto the constructor.
        /// </summary>
        public TestInstallation Answer(params MessageResult[] answers)
        {
            foreach (var answer in answers)
            {
                Session.Answers.Enqueue(answer);
            }

            return this;
        }

        public TestInstallation Feature(string name, InstallState currentState, InstallState requestState)
        {
            Session.Features.Add(new FeatureInfo(name, currentState, requestState));
            return this;
        }

        public DemoActionProperties SaveProperties()
        {
            // A failed save stops the test here, before any XML is read.
            Assert.Equal(ActionResult.Success, Run(environment => new DemoSaveAggregatedActionPropertiesAction(environment).Run));
            using (var reader = new StringReader(Session["AGGREGATED_ACTION_PROPERTIES"]))
            {
                return (DemoActionProperties)new XmlSerializer(typeof(DemoActionProperties)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Runs the demo aggregated action deferred, in the phase given, as the engine does.
        /// </summary>
        public ActionResult RunDeferred(string phase)
        {
            // ScheduleDeferred prepares the session for a deferred run in the given phase. The
            // finally block clears the run modes and CustomActionData, so later runs on the same
            // instance are immediate again.
            Program.ScheduleDeferred(Session, phase);
            try
            {
                return Run(environment => new DemoAggregatedAction(environment).Run);
            }
            finally
            {
                Session.RunModes.Clear();
                Session["CustomActionData"] = null;
            }
        }

        public ActionResult Run(Func<IInstallerEnvironment, Func<ActionResult>> createAction)
        {
            // Program.Run is given no consumer factory here, unlike RunWithoutProgressService,
            // which supplies the empty consumer.
            return Program.Run(Session, createAction);
        }

        /// <summary>
        /// Runs with the empty progress consumer: Mono has no named pipes for the bootstrapper's progress service of
        /// silent runs.
        /// </summary>
        public ActionResult RunWithoutProgressService(Func<IInstallerEnvironment, Func<ActionResult>> createAction)
        {
            return Program.Run(Session, createAction, (servicesFactory, installerSession) => servicesFactory.CreateEmptyInstallationProgressConsumer());
        }

        public void Dispose()
        {
            // The recursive delete removes the log, the install and data folders and any files the
            // test created.
            Directory.Delete(Folder, true);
        }
    }
}
