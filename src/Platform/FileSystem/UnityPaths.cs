/*
 * The per-user Unity directory (on Linux under XDG_DATA_HOME) and the services configuration files.
 */

namespace Unity.Licensing.Platform.FileSystem;

public static class UnityPaths
{
    public static string UnityUserDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Unity");

    public static string ServicesConfigurationFile =>
        Path.Combine(UnityUserDirectory, "config", "services-config.json");

    public static string CachedRemoteServicesConfigurationFile =>
        Path.Combine(UnityUserDirectory, "config", "cached-services-config.json");
}
