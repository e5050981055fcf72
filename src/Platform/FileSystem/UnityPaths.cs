/*
 * Locates the per-user Unity directory and the two services configuration files in its config
 * folder. On Linux the user directory follows XDG_DATA_HOME.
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
