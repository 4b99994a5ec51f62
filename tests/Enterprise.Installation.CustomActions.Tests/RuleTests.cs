/*
 * Tests the rules that turn session properties and user answers into values. These cover the
 * installation mode and previous version saved by the aggregated-properties action, the outcome of
 * a failed step, InstallerBool and EnumParser conversions, and SessionManager's refusal to read
 * session properties during a scheduled run. Session-based tests start from the TestInstallation
 * defaults, such as PRODUCT_VERSION=2.1.300 and UILevel=5, unless a property overrides them.
 */
using System;
using Enterprise.Common.Localizing;
using Enterprise.Installation.CustomActions.Actions;
using Example;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(InstallationMode.Install, "0.0")]
        [InlineData(InstallationMode.InstallPatch, "0.0", "PATCH=demo.msp")]
        [InlineData(InstallationMode.Delete, "0.0", "REMOVE=ALL")]
        [InlineData(InstallationMode.DeletePatch, "0.0", "REMOVE=ALL", "PATCH=demo.msp")]
        [InlineData(InstallationMode.Repair, "2.1.300.0", "PRODUCT_VERSION=2.1.300.0", "REINSTALLMODE=omus", "PREVIOUS_INSTALLED_VERSION=#33620268")]
        [InlineData(InstallationMode.Upgrade, "1.255.65535.0", "REINSTALLMODE=vomus", "PREVIOUS_INSTALLED_VERSION=#33554431")]
        [InlineData(InstallationMode.DeletePatch, "2.1.301.0", "PREVIOUS_INSTALLED_VERSION=#33620269")]
        public void InstallationModeAndPreviousVersionComeFromTheSessionProperties(InstallationMode expectedMode, string expectedPreviousVersion, params string[] properties)
        {
            using (var installation = new TestInstallation(properties))
            {
                var saved = installation.SaveProperties();
                Assert.Equal(expectedMode, saved.InstallationMode);
                Assert.Equal(expectedPreviousVersion, saved.PreviousInstalledVersionString);
            }
        }

        [Theory]
        [InlineData(MessageResult.Retry, true, ActionResult.NotExecuted)]
        [InlineData(MessageResult.Ignore, false, ActionResult.NotExecuted)]
        [InlineData(MessageResult.Abort, false, ActionResult.UserExit)]
        public void FailedActionIsRepeatedIgnoredOrAbortedAsTheUserAnswers(MessageResult answer, bool expectedRepeat, ActionResult expectedResult)
        {
            // Only one answer is queued, so the single question is answered by the row's
            // MessageResult.
            using (var installation = new TestInstallation().Answer(answer))
            {
                // The inner lambda acts as the action body, so ShouldRepeat runs inside the
                // environment that Program.Run sets up.
                installation.Run(environment => () =>
                {
                    var result = ActionResult.Failure;
                    // The result is passed by ref and rewritten. Retry returns true with
                    // NotExecuted, Ignore returns false with NotExecuted, and Abort returns false
                    // with UserExit.
                    Assert.Equal(expectedRepeat, new RepeatingAction(environment).ShouldRepeat(ref result));
                    Assert.Equal(expectedResult, result);
                    return result;
                });

                // The question text is built from the step name and the error text that
                // RepeatingAction passes in.
                Assert.Contains("User: The step Probe completed with an error: disk full", installation.Log);
            }
        }

        [Fact]
        public void OnlyAFailureIsOfferedForRepetition()
        {
            using (var installation = new TestInstallation())
            {
                installation.Run(environment => () =>
                {
                    // A Success result is left alone, and no question reaches the log.
                    var result = ActionResult.Success;
                    Assert.False(new RepeatingAction(environment).ShouldRepeat(ref result));
                    return result;
                });

                Assert.DoesNotContain("User:", installation.Log);
            }
        }

        [Fact]
        public void InstallerBoolIsTrueForAnyNonEmptyValue()
        {
            // Only the empty string converts to false, so even "False" is true. Converting back
            // gives "True" or the empty string, and a null string throws.
            Assert.False((InstallerBool)string.Empty);
            Assert.True((InstallerBool)"False");
            Assert.Equal("True", (string)(InstallerBool)true);
            Assert.Equal(string.Empty, (string)(InstallerBool)false);
            Assert.Throws<ArgumentNullException>(() => (InstallerBool)(string)null);
        }

        [Fact]
        public void EnumParserIgnoresCaseAndRejectsEmptyAndUnknownNames()
        {
            Assert.Equal(ServiceAccountType.Local, EnumParser.Parse<ServiceAccountType>("local"));
            Assert.Throws<ArgumentException>(() => EnumParser.Parse<ServiceAccountType>(string.Empty));
            // An unknown name throws ArgumentOutOfRangeException wrapping an ArgumentException,
            // whereas an empty name throws ArgumentException directly.
            var unknown = Assert.Throws<ArgumentOutOfRangeException>(() => EnumParser.Parse<ServiceAccountType>("Domain"));
            Assert.IsType<ArgumentException>(unknown.InnerException);
        }

        [Fact]
        public void SessionPropertiesAreRefusedInAScheduledRun()
        {
            using (var installation = new TestInstallation("SQL_SERVER_NAME=db"))
            {
                // SessionManager reads properties through an InstallerSession wrapped around the
                // fixture's session.
                var sessionManager = new SessionManager { Session = new InstallerSession(installation.Session) };
                Assert.Equal("db", sessionManager.SqlServerName);

                // Once the Scheduled run mode is added, the same property read throws.
                // ProductVersion is still readable and returns the default 2.1.300.
                installation.Session.RunModes.Add(InstallRunMode.Scheduled);
                Assert.Throws<InvalidOperationException>(() => sessionManager.SqlServerName);
                Assert.Equal("2.1.300", sessionManager.ProductVersion);
            }
        }

        /// <summary>
        /// Offers a failure of its own for repetition, with the Ignore button shown.
        /// </summary>
        private sealed class RepeatingAction : EnterpriseActionBase
        {
            public RepeatingAction(IInstallerEnvironment installerEnvironment)
                : base(installerEnvironment)
            {
            }

            public bool ShouldRepeat(ref ActionResult result)
            {
                // hideIgnoreButton: false keeps Ignore among the choices, which the Ignore row of
                // the theory needs.
                return ShouldRepeatActionExecution("Probe", InstallerEnvironment.ResourceProvider, ref result, "disk full", false, hideIgnoreButton: false);
            }

            protected override ActionResult ExecuteAction()
            {
                // The base class requires an override, but these tests only ever call
                // ShouldRepeat.
                throw new NotSupportedException("Only ShouldRepeat is called.");
            }
        }
    }
}
