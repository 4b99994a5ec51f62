/*
 * Defines the demo product's deferred action as a fixed array of steps handed to the
 * AggregatedAction base, in the order the class summary gives. The other classes are the
 * demo-specific steps in that array. Each one overrides base-class hooks with the product's
 * values: registry path, console identity, service port and endpoint, database file group and
 * setup, and security groups. Their conditions and port read DemoActionProperties through
 * Properties. DemoCreateSqlDatabaseStep.CurrentVersionTable is also used in Program.cs for the SQL
 * connection check.
 */
using Enterprise.Common.DatabaseAccess;
using Enterprise.Common.Helpers;
using Enterprise.Common.Localizing;
using Enterprise.Common.Services.Wcf;
using Enterprise.Installation.CustomActions;
using Enterprise.Installation.CustomActions.ActionSteps;
using Enterprise.Installation.CustomActions.ActionSteps.SecurityGroups;
using Microsoft.Win32;

namespace Example
{
    /// <summary>
    /// The demo product's deferred action: every step, in the order the product runs them.
    /// </summary>
    public class DemoAggregatedAction : AggregatedAction<IInstallerEnvironment, DemoActionProperties>
    {
        /// <summary>
        /// The folder name handed to the step that deletes the bases folder on upgrade or repair.
        /// </summary>
        public const string BasesFolder = "bases";

        public DemoAggregatedAction(IInstallerEnvironment installerEnvironment)
            : base(installerEnvironment, new IAggregatedActionStep<IInstallerEnvironment, DemoActionProperties>[]
            {
                new CheckFilesLockActionStep<IInstallerEnvironment, DemoActionProperties>(),
                new ThirdPartyServiceStopperOnExecuteAndStarterOnCommitActionStep<IInstallerEnvironment, DemoActionProperties>(
                    Constants.KlNagentServiceName, properties => properties.InstallationMode == InstallationMode.InstallPatch),
                new DemoCheckServicePortIsFreeStep(),
                new DeleteMovedAssembliesForUpgradeActionStep<IInstallerEnvironment, DemoActionProperties>(),
                new DeleteBasesFolderOnUpgradeOrRepairActionStep<IInstallerEnvironment, DemoActionProperties>(BasesFolder),
                new DeleteDlpBootstrapFolderOnUpgradeActionStep<IInstallerEnvironment, DemoActionProperties>(),
                new DemoAdminConsoleUnregistrationStep(),
                new DemoAdminConsoleRegistrationStep(),
                new CreateLogonAsServiceRightActionStep<IInstallerEnvironment, DemoActionProperties>(),
                new DemoCreateSqlDatabaseStep(),
                new CreateBackendDatabaseConfigurationActionStep<IInstallerEnvironment, DemoActionProperties>(),
                new SaveInstallationIdActionStepBase<IInstallerEnvironment, DemoActionProperties>(),
                new DemoRegisterSecurityGroupsStep(),
                new CopyInstallationLogActionStep<IInstallerEnvironment, DemoActionProperties>(),
            })
        {
        }
    }

    public static class DemoAdminConsole
    {
        /// <summary>
        /// Both the registration and the unregistration steps use this path, so they act on the
        /// same key.
        /// </summary>
        public const string RegistryPath = @"SOFTWARE\Microsoft\MMC\SnapIns\FX:{5B2D1A3E-0C7F-4F8E-9A61-3D2C8B7E4F10}";
    }

    public class DemoAdminConsoleRegistrationStep : AdminConsoleRegistrationActionStepBase<IInstallerEnvironment, DemoActionProperties>
    {
        public override bool ShouldExecute
        {
            // Both conditions must hold, so the step is skipped when the AdminConsole feature is
            // not active, whatever the base class decides.
            get { return base.ShouldExecute && Properties.IsAdminConsoleInstalled; }
        }

        protected override string InstallationRegistryPath
        {
            get { return DemoAdminConsole.RegistryPath; }
        }

        protected override string Type
        {
            get { return "{9D3A1C52-6E4B-4B0F-8C2D-7A1E5F3B9C60}"; }
        }

        protected override string MmcConsoleName
        {
            get { return "Demo Product Administration Console"; }
        }

        protected override string MmcConsoleDescription
        {
            get { return "Manages the demo product."; }
        }

        protected override string ManufacturerForAdminConsole
        {
            // Unlike the other values here, the manufacturer comes from the localized resources
            // rather than from a literal.
            get { return ResourceProvider.GetString_Installer_Manufacturer(); }
        }

        protected override string AssemblyName
        {
            get { return "Demo.AdminConsole"; }
        }

        protected override RegistryKey LocalMachineKey
        {
            // The same key as in DemoAdminConsoleUnregistrationStep, so registration and
            // unregistration look in the same place.
            get { return RegistryHelper.LocalMachine32; }
        }
    }

    public class DemoAdminConsoleUnregistrationStep : AdminConsoleUnregistrationActionStep<IInstallerEnvironment, DemoActionProperties>
    {
        public override bool ShouldExecute
        {
            // The step runs only when the base condition holds and the AdminConsole feature is
            // active.
            get { return base.ShouldExecute && Properties.IsAdminConsoleInstalled; }
        }

        protected override string InstallationRegistryPath
        {
            get { return DemoAdminConsole.RegistryPath; }
        }

        protected override RegistryKey LocalMachineKey
        {
            get { return RegistryHelper.LocalMachine32; }
        }
    }

    public class DemoCheckServicePortIsFreeStep : CheckServicePortIsFreeActionStepBase<IInstallerEnvironment, DemoActionProperties>
    {
        protected override int ServicePort
        {
            // The port that FillProperties set: SERVICE_PORT, or 13291 when that property is
            // empty.
            get { return Properties.ServicePort; }
        }

        protected override WcfServiceTcpEndpointDescriber GetServiceEndpointDescriber()
        {
            // The endpoint is on localhost, so it describes this machine's port only, under the
            // service name DemoService.
            return new WcfServiceTcpEndpointDescriber("localhost", ServicePort, "DemoService");
        }
    }

    public class DemoCreateSqlDatabaseStep : CreateSqlDatabaseActionStepBase<IInstallerEnvironment, DemoActionProperties>
    {
        /// <summary>
        /// Program passes this name to CheckSqlConnectionDataAction. It must stay equal to the
        /// table that SetupDatabase creates.
        /// </summary>
        public const string CurrentVersionTable = "DemoCurrentVersion";

        protected override string[] AdditionalFileGroupNames
        {
            // One file group in addition to the ones the base class creates.
            get { return new[] { "DemoData" }; }
        }

        protected override bool DoSelectedFeaturesRequireDatabaseCreation()
        {
            // Whether a database is needed here depends only on the Database feature flag.
            return Properties.IsDatabaseInstalled;
        }

        protected override void SetupDatabase(IDatabaseExecuter executer)
        {
            // Creates the version table with a single non-null Version column and inserts no row.
            // The table name is built from CurrentVersionTable.
            executer.ExecuteNonQuery("create table dbo." + CurrentVersionTable + " (Version nvarchar(32) not null)");
        }
    }

    public class DemoRegisterSecurityGroupsStep : RegisterSecurityGroupsActionStepBase<IInstallerEnvironment, DemoActionProperties>
    {
        protected override ProductSecurityGroups GetProductSecurityGroups()
        {
            // Three groups, each given as a name and a description.
            return new ProductSecurityGroups(
                new SecurityGroupDescriptor("Demo Administrators", "Administrators of the demo product"),
                new SecurityGroupDescriptor("Demo Operators", "Operators of the demo product"),
                new SecurityGroupDescriptor("Demo Security Officers", "Security officers of the demo product"));
        }
    }
}
