// Replacement for the Jotunn library: ConfigurationManagerAttributes (global namespace, as the callers use
// it) - how a setting is shown in the configuration manager, and whether only an admin may change it.
#pragma warning disable CS0649
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? Browsable;
    public int? Order;
    public string Category;
    public string DispName;
    public string Description;
    public bool? ReadOnly;
    public bool? IsAdvanced;
    public object DefaultValue;
}
