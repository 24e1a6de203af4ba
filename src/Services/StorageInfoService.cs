/*
 * Reports the free bytes on the drive that holds the app data directory, or null when that cannot
 * be determined.
 */
namespace Eureka.Services;

public static class StorageInfoService
{
    public static long? GetAvailableBytes()
    {
        try
        {
            var path = System.IO.Path.GetPathRoot(FileSystem.AppDataDirectory);
            if (string.IsNullOrWhiteSpace(path))
                return null;

            var drive = new System.IO.DriveInfo(path);
            return drive.AvailableFreeSpace;
        }
        catch
        {
            // Any exception from the path or drive lookup yields null.
            return null;
        }
    }
}
