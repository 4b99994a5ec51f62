namespace Enterprise.Installation.CustomActions
{
    using Enterprise.Common.Logging;
    using Enterprise.Configuration.Logging;

    /// <summary>
    /// Writes to the installer's session log; also reports configuration subsets that cannot be read.
    /// </summary>
    public interface IInstallerSessionLogger : IComponentLogger, IConfigurationLogger
    {
    }
}
