// Stand-in for the settings-menu attributes a config entry carries as its tag; IsAdminOnly marks a
// setting the server enforces.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
