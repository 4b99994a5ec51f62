namespace Enterprise.Installation.CustomActions
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The strings of the installer's own dialogs (UiResources.resx) in the language of the session.
    /// </summary>
    public class UiResourceManager
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("Enterprise.Installation.CustomActions.UiResources", typeof(UiResourceManager).Assembly);

        private readonly CultureInfo _culture;

        public UiResourceManager(IInstallerSession session)
        {
            _culture = session.LanguageCode == 0 ? CultureInfo.InvariantCulture : new CultureInfo(session.LanguageCode);
        }

        public string GetString(string name)
        {
            return ResourceManager.GetString(name, _culture);
        }
    }
}
