/*
 * Holds the plugin's unique identifier, display name and version as compile-time string constants.
 */
namespace ValheimUtilsByAi;

// Shared plugin metadata
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "obdeza.ValheimUtilsByAi";
    public const string PLUGIN_NAME = "ValheimUtilsByAi";
    public const string PLUGIN_VERSION = "0.0.33";
}
