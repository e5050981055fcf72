/*
 * The operating system the client runs on, and whether a folder can be written.
 */

namespace Unity.Licensing.Platform;

public interface IRuntimeInfo
{
    bool IsWindows { get; }
    bool IsOSX { get; }
}

public class RuntimeInfo : IRuntimeInfo
{
    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsOSX => OperatingSystem.IsMacOS();
}

public static class PlatformHelper
{
    public static IRuntimeInfo RuntimeInfo { get; } = new RuntimeInfo();
}

public class PlatformPermissionService
{
    // Creates and drops a probe file, which covers missing folders, read-only mounts and ACLs.
    public bool CanWrite(string folderPath)
    {
        try
        {
            using (new FileStream(Path.Combine(folderPath, Path.GetRandomFileName()), FileMode.CreateNew,
                       FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                return true;
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
