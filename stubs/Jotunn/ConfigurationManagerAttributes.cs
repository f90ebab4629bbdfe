// Replacement for the Jotunn library: ConfigurationManagerAttributes (global namespace, as the callers use
// it) - whether a setting is shown in the configuration manager, and whether only an admin may change it.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
    public bool? Browsable;
}
