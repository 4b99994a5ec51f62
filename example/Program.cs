/*
 * Hosts the demo product's custom actions outside the installer. Main looks up the named action,
 * reads the session file into a Session (properties plus FEATURE: lines), and with a phase
 * argument prepares the session as for a deferred action. It then runs the action through Run and
 * writes all properties and features back to the same file. Run builds an InstallerEnvironment
 * from an InstallerServicesFactory that lives only for the duration of the action. The exit code
 * is 2 for bad arguments, 0 for Success and 1 for any other result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Enterprise.Common;
using Enterprise.Installation.CustomActions;
using Enterprise.Installation.CustomActions.Actions;
using Enterprise.Resources.Localizing;
using Microsoft.Deployment.WindowsInstaller;

namespace Example
{
    /// <summary>
    /// The demo product's custom-action host: runs one action on the session that a session file describes, as
    /// the installer would, and writes the session's properties back to the file.
    /// Usage: Example.exe SESSION-FILE ACTION [execute|rollback|commit]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Distinguishes feature lines from property lines. The check is case-sensitive and is made
        /// on the untrimmed key.
        /// </summary>
        private const string FeaturePrefix = "FEATURE:";

        /// <summary>
        /// The keys are matched case-insensitively, so "aggregatedaction" also selects
        /// DemoAggregatedAction. Each entry builds the action for a given environment and returns
        /// its Run method without calling it. This lets Main check the name before any session
        /// exists, while Run calls the method inside the factory's using block.
        /// </summary>
        private static readonly Dictionary<string, Func<IInstallerEnvironment, Func<ActionResult>>> Actions =
            new Dictionary<string, Func<IInstallerEnvironment, Func<ActionResult>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "LogProductVersion", environment => new LogProductVersionAction(environment).Run },
                { "CheckUniversalCrtIsInstalled", environment => new CheckUniversalCrtIsInstalledAction(environment).Run },
                { "DeleteDir", environment => new DeleteDirAction(environment).Run },
                { "IsAdminConsoleStarted", environment => new IsAdminConsoleStartedAction(environment).Run },
                { "SaveAggregatedActionProperties", environment => new DemoSaveAggregatedActionPropertiesAction(environment).Run },
                { "UnregisterSolvenoPlugin", environment => new DemoUnregisterPluginAction(environment).Run },
                { "CheckSqlConnectionData", environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run },
                { "ProcessWatchdogAccountSettings", environment => new ProcessWatchdogAccountSettingsAction<IInstallerEnvironment>(environment).Run },
                { "SelectServiceAccount", environment => new SelectServiceAccountAction(environment).Run },
                { "SelectSqlAccountUser", environment => new SelectSqlAccountUserAction(environment).Run },
                { "SelectSqlServer", environment => new SelectSqlServerAction(environment).Run },
                { "AggregatedAction", environment => new DemoAggregatedAction(environment).Run },
            };

        public static int Main(string[] args)
        {
            // Missing arguments or an unknown action stop the program here, before the session
            // file is read or written.
            if (args.Length < 2 || !Actions.ContainsKey(args[1]))
            {
                Console.Error.WriteLine("Usage: Example.exe SESSION-FILE ACTION [execute|rollback|commit]");
                Console.Error.WriteLine("Actions: " + string.Join(", ", Actions.Keys));
                return 2;
            }

            var session = ReadSession(args[0]);
            // The phase is optional. Any phase other than "rollback" or "commit" (for example
            // "execute" or "Commit") still makes the run scheduled, just without a rollback or
            // commit mode.
            var phase = args.Length > 2 ? args[2] : null;
            if (phase != null)
            {
                ScheduleDeferred(session, phase);
            }

            var result = Run(session, Actions[args[1]]);
            Console.WriteLine("Result: " + result);
            if (phase != null)
            {
                // Clears the CustomActionData that ScheduleDeferred copied in.
                session["CustomActionData"] = null;
            }

            WriteSession(args[0], session);
            // Success gives 0, and any other ActionResult gives 1.
            return result == ActionResult.Success ? 0 : 1;
        }

        /// <summary>
        /// Prepares the session for a deferred action, as the engine does: the action gets its data as
        /// CustomActionData and runs scheduled, in the rollback or commit phase where one is named.
        /// </summary>
        public static void ScheduleDeferred(Session session, string phase)
        {
            // The deferred action's data is whatever AGGREGATED_ACTION_PROPERTIES holds in the
            // session file.
            session["CustomActionData"] = session["AGGREGATED_ACTION_PROPERTIES"];
            session.RunModes.Add(InstallRunMode.Scheduled);
            // The comparisons are case-sensitive, and only these two exact words add a mode beyond
            // Scheduled.
            if (phase == "rollback")
            {
                session.RunModes.Add(InstallRunMode.Rollback);
            }
            else if (phase == "commit")
            {
                session.RunModes.Add(InstallRunMode.Commit);
            }
        }

        /// <summary>
        /// What a [CustomAction] method of the product does.
        /// </summary>
        public static ActionResult Run(Session session, Func<IInstallerEnvironment, Func<ActionResult>> createAction)
        {
            // The default progress consumer wraps the same InstallerSession that the environment
            // is given.
            return Run(session, createAction, (servicesFactory, installerSession) =>
                servicesFactory.CreateInstallationProgressConsumer<DemoActionProperties>(session, new SessionManager { Session = installerSession }));
        }

        /// <summary>
        /// The same with the progress consumer that <paramref name="createProgressConsumer"/> gives.
        /// </summary>
        public static ActionResult Run(Session session, Func<IInstallerEnvironment, Func<ActionResult>> createAction,
            Func<InstallerServicesFactory, InstallerSession, IInstallationProgressConsumer> createProgressConsumer)
        {
            // The factory is disposed when the action returns, so everything the action uses from
            // it lives only for this call.
            using (var servicesFactory = new InstallerServicesFactory())
            {
                var installerSession = new InstallerSession(session);
                var logger = servicesFactory.CreateLogger(session);
                var progressConsumer = createProgressConsumer(servicesFactory, installerSession);
                var resourceProviderFactory = new ResourceProviderFactory();
                var environment = new InstallerEnvironment(installerSession, logger, progressConsumer, resourceProviderFactory,
                    resourceProviderFactory.CreateResourceProvider(CultureInfo.InvariantCulture));
                // The first call constructs the action for this environment, and the second runs
                // it.
                return createAction(environment)();
            }
        }

        /// <summary>
        /// NAME=VALUE lines are properties (ProductLanguage gives the session's language) and
        /// FEATURE:Name=CurrentState,RequestState lines are features; %0A, %0D and %25 stand for a line feed, a
        /// carriage return and a percent sign.
        /// </summary>
        private static Session ReadSession(string path)
        {
            // Lines with no '=' or starting with '#' are dropped. The '#' check is made before any
            // trimming, so " #A=1" is still read. Splitting at the first '=' only keeps later
            // signs in the value: "A=b=c" gives key A and value "b=c".
            var pairs = File.ReadAllLines(path)
                .Where(line => line.Contains('=') && !line.StartsWith("#"))
                .Select(line => line.Split(new[] { '=' }, 2))
                .ToList();
            // Keys are trimmed but values are only unescaped. Two lines whose keys are equal after
            // trimming make ToDictionary throw.
            var properties = pairs.Where(pair => !pair[0].StartsWith(FeaturePrefix)).ToDictionary(pair => pair[0].Trim(), pair => Unescape(pair[1]));
            string language;
            // Without ProductLanguage the language is 1033. A value that is not an integer makes
            // int.Parse throw. ProductLanguage also stays in the properties.
            var session = new Session(properties, properties.TryGetValue("ProductLanguage", out language) ? int.Parse(language, CultureInfo.InvariantCulture) : 1033);
            foreach (var pair in pairs.Where(pair => pair[0].StartsWith(FeaturePrefix)))
            {
                // State names are parsed case-insensitively, and an unknown name makes Enum.Parse
                // throw. Feature values are not unescaped.
                var states = pair[1].Split(',').Select(state => (InstallState)Enum.Parse(typeof(InstallState), state.Trim(), true)).ToArray();
                // A line with a single state throws when states[1] is read, and states beyond the
                // second are ignored.
                session.Features.Add(new FeatureInfo(pair[0].Substring(FeaturePrefix.Length).Trim(), states[0], states[1]));
            }

            return session;
        }

        private static void WriteSession(string path, Session session)
        {
            // Properties are written first, then features. Comment lines, line order and '#' lines
            // from the input are not kept.
            File.WriteAllLines(path, session.Properties.Select(property => property.Key + "=" + Escape(property.Value))
                .Concat(session.Features.Select(feature => $"{FeaturePrefix}{feature.Name}={feature.CurrentState},{feature.RequestState}")));
        }

        private static string Escape(string value)
        {
            // '%' is escaped first, so a literal "%0A" becomes "%250A". Unescape replaces %25
            // last, so "%250A" holds no "%0A" and reads back as "%0A", not as a line feed.
            return value.Replace("%", "%25").Replace("\r", "%0D").Replace("\n", "%0A");
        }

        private static string Unescape(string value)
        {
            return value.Replace("%0A", "\n").Replace("%0D", "\r").Replace("%25", "%");
        }
    }
}
